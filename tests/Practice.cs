using Npgsql;
using SybeRo.T2med;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Rows in the practice database stand-in (stubs/practice-db), emptied before each test class uses it.</summary>
internal static class Practice
{
    // The library registers its DateOnly mapping when it loads, which must come before the first connection.
    static Practice() => System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(typeof(LocalPatients).Module.ModuleHandle);

    public static NpgsqlConnection Connect()
    {
        var connection = new NpgsqlConnection(LocalPatients.ConnectionString);
        connection.Open();
        return connection;
    }

    public static void Clear()
    {
        using var connection = Connect();
        using var command = new NpgsqlCommand("TRUNCATE aps.person, aps.arzt, aps.patient, aps.telefonnummer, aps.patient_telefonnummer, aps.emailadresse, aps.patient_emailadresse, aps.patientenaufrufhistorie", connection);
        command.ExecuteNonQuery();
    }

    /// <summary>Inserts one row whose columns are the properties of an anonymous object.</summary>
    public static void Insert(string table, object row)
    {
        var properties = row.GetType().GetProperties();
        using var connection = Connect();
        using var command = new NpgsqlCommand($"INSERT INTO aps.{table} ({string.Join(", ", properties.Select(p => p.Name))}) VALUES ({string.Join(", ", properties.Select(p => "@" + p.Name))})", connection);
        foreach (var property in properties) command.Parameters.AddWithValue(property.Name, property.GetValue(row) ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public static void Patient(string id, string first, string last, string? birth = null, DateTime? saved = null)
        => Insert("patient", new { objectid = id, namensdaten_vorname = first, namensdaten_nachname = last, geburtsdaten_datum_normalizeddate = birth == null ? (object?)null : DateOnly.ParseExact(birth, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None), revision = 1, modificationtimestamp = saved ?? DateTime.UtcNow });

    public static void Opening(string id, string patient, DateTime at)
        => Insert("patientenaufrufhistorie", new { objectid = id, patientobjectid = patient, aufrufzeitpunkt = at });
}
