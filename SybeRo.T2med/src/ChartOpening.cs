namespace SybeRo.T2med;

/// <summary>
/// One opening of a patient's chart: its id, the patient's id, and when it was opened.
/// </summary>
public sealed record ChartOpening(string Id, string PatientId, DateTime OpenedAt);
