// A caller of the library: logs in at the installed practice server (device code, saved for the
// next run), then searches, creates and updates a patient through FHIR and syncs the search.
//   T2MED_CLIENT_ID, T2MED_CLIENT_SECRET, T2MED_API_KEY: the client's access to the practice server.
using System.Text.Json.Nodes;
using SybeRo.T2med;

var store = new CredentialStore();
var session = OAuthSession.Restore(store);
if (session != null)
{
    Console.WriteLine("Gespeicherte Anmeldung wiederhergestellt.");
}
else
{
    var flow = new DeviceFlow(new Dictionary<string, string>
    {
        ["clientId"] = Environment.GetEnvironmentVariable("T2MED_CLIENT_ID") ?? "",
        ["clientSecret"] = Environment.GetEnvironmentVariable("T2MED_CLIENT_SECRET") ?? "",
        ["apiKey"] = Environment.GetEnvironmentVariable("T2MED_API_KEY") ?? "",
    });
    var start = flow.Start();
    Console.WriteLine($"Im Browser öffnen und Code {start["userCode"]} bestätigen: {start["verificationUrl"]}");
    while (flow.Poll() == null) Thread.Sleep(1000);
    session = new OAuthSession(flow, flow.TokenResult, "device", store);
    Console.WriteLine("Angemeldet.");
}
// Saved after a restore too: the server rotates the refresh token, and from here on each renewal saves the new one.
session.Persist();
Console.WriteLine("Anmeldung gespeichert.");

var fhir = new FhirClient(T2medInstall.Url(), session.Flow.ApiKey, session.GetToken(), tokens: session);
var found = fhir.Search("Muster", "", "", false);
Console.WriteLine($"Suche nach Muster: {found["total"]} Treffer");

var created = fhir.Create(new JsonObject { ["firstName"] = "Lena", ["lastName"] = "Muster", ["birthDate"] = "1990-04-01", ["gender"] = "female", ["street"] = "Ringstraße 5" });
var id = (string)created["patientId"]!;
Console.WriteLine($"Angelegt: Patient {id}, Version {created["item"]!["version"]}");

var updated = fhir.Update(id, new JsonObject { ["firstName"] = "Lena", ["lastName"] = "Muster", ["city"] = "Köln", ["version"] = (string)created["item"]!["version"]! });
Console.WriteLine($"Geändert: Version {updated["item"]!["version"]}, nicht übernommen: {updated["unappliedFields"]!.ToJsonString()}");

var sync = new PatientSync(fhir).RefreshSearch("Muster", "", "");
Console.WriteLine($"Abgleich: {sync["matched"]} gefunden, {sync["changedNow"]} geändert, Stand {sync["revision"]}");
