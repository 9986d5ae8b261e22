// Stand-in for the Mivenia cloud service that class Mivenia calls: POST /{name} with
// {"data": {...}}, answering {"result": {...}} or an error status with {"error": {"message": "..."}}.
// Also POST /approve, which the web portal does for a person, and GET /patients to look at what
// was imported. State is kept in memory; it listens on 127.0.0.1 at MIVENIA_CLOUD_PORT.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var gate = new object();
var approvals = new Dictionary<string, (string ClientId, string LocationId)>();
var redeemed = new HashSet<string>();
var devices = new Dictionary<string, Device>();
var patients = new Dictionary<(string LocationId, string PatientId), JsonObject>();

IResult Result(JsonObject result) => Results.Json(new JsonObject { ["result"] = result });
IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }, statusCode: status);
string Text(JsonNode? data, string name) => data?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

// The device of the call, when it is known and its key is right.
Device? Known(JsonNode? data)
    => devices.TryGetValue(Text(data, "deviceId"), out var device) && device.Key == Text(data, "deviceKey")
        && device.ClientId == Text(data, "clientId") && device.LocationId == Text(data, "locationId") ? device : null;

app.MapPost("/approve", (JsonObject body) =>
{
    lock (gate)
    {
        var code = Text(body, "code");
        if (code.Length == 0 || Text(body, "clientId").Length == 0 || Text(body, "locationId").Length == 0)
            return Error(400, "code, clientId und locationId erforderlich");
        approvals[code] = (Text(body, "clientId"), Text(body, "locationId"));
        return Results.Json(new JsonObject { ["approved"] = code });
    }
});

app.MapPost("/pvsRedeemT2medServer", (JsonObject body) =>
{
    var data = body["data"];
    lock (gate)
    {
        var code = Text(data, "pairingCode");
        if (redeemed.Contains(code)) return Error(409, "Code wurde bereits eingelöst");
        if (!approvals.TryGetValue(code, out var approval)) return Result(new JsonObject());
        if (Text(data, "deviceKey").Length == 0) return Error(400, "deviceKey fehlt");
        redeemed.Add(code);
        // A device id is taken over only within the same location.
        var previous = Text(data, "deviceId");
        var deviceId = devices.TryGetValue(previous, out var old) && old.LocationId == approval.LocationId ? previous : Guid.NewGuid().ToString("N");
        devices[deviceId] = new Device(approval.ClientId, approval.LocationId, Text(data, "deviceKey"));
        return Result(new JsonObject { ["clientId"] = approval.ClientId, ["locationId"] = approval.LocationId, ["deviceId"] = deviceId });
    }
});

app.MapPost("/pvsT2medServerSession", (JsonObject body) =>
{
    lock (gate)
        return Known(body["data"]) is { } device ? Result(new JsonObject { ["locationId"] = device.LocationId }) : Error(403, "Gerät unbekannt oder Schlüssel falsch");
});

app.MapPost("/pvsImportPatients", (JsonObject body) =>
{
    var data = body["data"];
    lock (gate)
    {
        if (Known(data) is not { } device) return Error(403, "Gerät unbekannt oder Schlüssel falsch");
        var imported = 0;
        foreach (var patient in data?["patients"] as JsonArray ?? [])
        {
            var id = Text(patient, "externalPatientId");
            if (patient is not JsonObject row || id.Length == 0) continue;
            patients[(device.LocationId, id)] = (JsonObject)row.DeepClone();
            imported++;
        }
        return Result(new JsonObject { ["imported"] = imported });
    }
});

app.MapGet("/patients", (string? locationId) =>
{
    lock (gate)
        return Results.Json(new JsonArray(patients.Where(p => locationId == null || p.Key.LocationId == locationId)
            .Select(p => (JsonNode)new JsonObject { ["locationId"] = p.Key.LocationId, ["patient"] = p.Value.DeepClone() }).ToArray()));
});

app.Run("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("MIVENIA_CLOUD_PORT") ?? "16580"));

internal sealed record Device(string ClientId, string LocationId, string Key);
