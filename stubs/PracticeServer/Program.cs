// Stand-in for the practice system's server: its FHIR API (Patient search, read, create, update;
// X-API-Key and Bearer token checked) under /aps/fhir/api/r4 on PRACTICE_FHIR_PORT (16567) and its
// OAuth server (device code, refresh token, client credentials and the passwordless user grant,
// clients authenticated with Basic) on port 16596, both HTTPS on 127.0.0.1 with a certificate made
// at start. It writes what an installation on this machine holds: T2med/appconfig.json with its
// address and T2med/fingerprint.store with the certificate's pin for both ports (under the local
// application data folder), and the certificate as PEM to PRACTICE_CA_FILE. Clients, users and
// patients come from practice.json; all state is kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// One lock, gate, guards the in-memory state: the token endpoint records each access token's
// expiry in tokens and maps each refresh token to its access token, and the FHIR group's endpoint
// filter admits a request only while its Bearer token is in tokens and unexpired. A device code is
// created at device_authorization, approved by the browser GET and removed when a token poll
// redeems it; a poll sooner than the interval raises it by five seconds. Created patients are
// numbered from 2000, and each PUT raises versionId by one, answering 412 when a weak If-Match
// names another version.
const int OAuthPort = 16596;
const string FhirBase = "/aps/fhir/api/r4";
var fhirPort = int.Parse(Environment.GetEnvironmentVariable("PRACTICE_FHIR_PORT") ?? "16567");
var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "practice.json")))!.AsObject();

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);

var install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "T2med");
Directory.CreateDirectory(install);
File.WriteAllText(Path.Combine(install, "appconfig.json"), new JsonObject { ["serverUrl"] = $"https://127.0.0.1:{fhirPort}" }.ToJsonString());
var pin = string.Join(":", SHA256.HashData(certificate.RawData).Select(b => b.ToString("X2")));
var pins = new JsonObject();
foreach (var port in new[] { fhirPort, OAuthPort }) pins[new JsonObject { ["host"] = "127.0.0.1", ["port"] = port }.ToJsonString()] = pin;
File.WriteAllText(Path.Combine(install, "fingerprint.store"), new JsonObject { ["certStoreMap"] = pins }.ToJsonString());
if (Environment.GetEnvironmentVariable("PRACTICE_CA_FILE") is { Length: > 0 } caFile) File.WriteAllText(caFile, certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (var port in new[] { fhirPort, OAuthPort }) kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
var gate = new object();
var patients = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
foreach (var patient in settings["patients"]!.AsArray()) patients[Text(patient!["id"])] = patient!.AsObject().DeepClone().AsObject();
var nextId = 2000;
var tokens = new Dictionary<string, DateTime>();
var refreshTokens = new Dictionary<string, string>();
var devices = new Dictionary<string, Device>();

static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
int Setting(string name) => settings[name]!.GetValue<int>();
IResult OAuthError(string error, int status = 400) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
IResult Outcome(int status, string text) => Results.Json(new JsonObject
{
    ["resourceType"] = "OperationOutcome",
    ["issue"] = new JsonArray(new JsonObject { ["severity"] = "error", ["code"] = "processing", ["diagnostics"] = text }),
}, statusCode: status, contentType: "application/fhir+json");

// The client named by Basic authentication, when its secret is right.
JsonObject? Client(HttpRequest http)
{
    var header = http.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return null;
    string[] pair;
    try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2); }
    catch (FormatException) { return null; }
    return settings["clients"]!.AsArray().OfType<JsonObject>().FirstOrDefault(c => pair.Length == 2 && Text(c["clientId"]) == pair[0] && Text(c["clientSecret"]) == pair[1]);
}

JsonObject Issue(bool refresh)
{
    var access = NewToken();
    tokens[access] = DateTime.UtcNow.AddSeconds(Setting("accessTokenSeconds"));
    var result = new JsonObject { ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = Setting("accessTokenSeconds"), ["scope"] = "t2med/aps/fhir" };
    if (refresh)
    {
        var token = NewToken();
        refreshTokens[token] = access;
        result["refresh_token"] = token;
    }
    return result;
}

app.MapPost("/oauth2/device_authorization", (HttpRequest http) =>
{
    lock (gate)
    {
        if (Client(http) is not { } client || !client["grants"]!.AsArray().Any(g => Text(g) == "device_code")) return OAuthError("invalid_client", 401);
        var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        var deviceCode = NewToken();
        devices[deviceCode] = new Device(userCode, Text(client["clientId"]), DateTime.UtcNow.AddSeconds(Setting("deviceCodeSeconds"))) { LastPoll = DateTime.UtcNow, Interval = Setting("pollInterval") };
        var verification = $"https://127.0.0.1:{OAuthPort}/oauth2/device";
        return Results.Json(new JsonObject
        {
            ["device_code"] = deviceCode, ["user_code"] = userCode, ["verification_uri"] = verification,
            ["verification_uri_complete"] = verification + "?user_code=" + userCode,
            ["expires_in"] = Setting("deviceCodeSeconds"), ["interval"] = Setting("pollInterval"),
        });
    }
}).RequireHost("*:" + OAuthPort);

// What a person does in the browser: confirming the code approves the device.
app.MapGet("/oauth2/device", (string? user_code) =>
{
    lock (gate)
    {
        var device = devices.Values.FirstOrDefault(d => d.UserCode == user_code && d.Expires > DateTime.UtcNow);
        if (device == null) return Results.Content("Unbekannter oder abgelaufener Code.\n", "text/plain; charset=utf-8", statusCode: 404);
        device.Approved = true;
        return Results.Content($"Gerät {user_code} freigegeben.\n", "text/plain; charset=utf-8");
    }
}).RequireHost("*:" + OAuthPort);

app.MapPost("/oauth2/token", async (HttpRequest http) =>
{
    var form = await http.ReadFormAsync();
    lock (gate)
    {
        if (Client(http) is not { } client) return OAuthError("invalid_client", 401);
        var grant = (string?)form["grant_type"] ?? "";
        var kind = grant == "urn:ietf:params:oauth:grant-type:device_code" ? "device_code" : grant;
        if (kind is not ("device_code" or "refresh_token" or "client_credentials" or "custom_lifetime_username_password")) return OAuthError("unsupported_grant_type");
        if (!client["grants"]!.AsArray().Any(g => Text(g) == kind)) return OAuthError("unauthorized_client");
        switch (kind)
        {
            case "device_code":
                if (!devices.TryGetValue((string?)form["device_code"] ?? "", out var device) || device.ClientId != Text(client["clientId"])) return OAuthError("invalid_grant");
                if (device.Expires <= DateTime.UtcNow) return OAuthError("expired_token");
                var tooSoon = DateTime.UtcNow - device.LastPoll < TimeSpan.FromSeconds(device.Interval);
                device.LastPoll = DateTime.UtcNow;
                if (tooSoon) { device.Interval += 5; return OAuthError("slow_down"); }
                if (!device.Approved) return OAuthError("authorization_pending");
                devices.Remove((string)form["device_code"]!);
                return Results.Json(Issue(true));
            case "refresh_token":
                // Refresh tokens are used once; the answer carries the next one.
                if (!refreshTokens.Remove((string?)form["refresh_token"] ?? "", out var old)) return OAuthError("invalid_grant");
                tokens.Remove(old);
                return Results.Json(Issue(true));
            case "client_credentials":
                return Results.Json(Issue(false));
            default:
                var user = settings["users"]!.AsArray().OfType<JsonObject>().FirstOrDefault(u => Text(u["username"]) == (string?)form["username"]);
                if (user == null || Text(user["password"]) != ((string?)form["password"] ?? "")) return OAuthError("invalid_grant");
                return Results.Json(Issue(true));
        }
    }
}).RequireHost("*:" + OAuthPort);

var fhir = app.MapGroup(FhirBase).RequireHost("*:" + fhirPort);
fhir.AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext.Request;
    if (http.Headers["X-API-Key"] != Text(settings["apiKey"])) return Outcome(403, "API-Key nicht freigeschaltet");
    var bearer = http.Headers.Authorization.ToString();
    lock (gate)
        if (!bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(bearer[7..], out var expires) || expires <= DateTime.UtcNow)
            return Outcome(401, "Token fehlt oder ist abgelaufen");
    return await next(context);
});

bool Matches(JsonObject patient, string field, string value)
{
    static bool Starts(string text, string start) => text.StartsWith(start, StringComparison.OrdinalIgnoreCase);
    var patientNames = (patient["name"] as JsonArray ?? []).OfType<JsonObject>();
    return field switch
    {
        "family" => patientNames.Any(n => Starts(Text(n["family"]), value)),
        "given" => patientNames.Any(n => (n["given"] as JsonArray ?? []).Any(g => Starts(Text(g), value))),
        "birthdate" => Text(patient["birthDate"]) == value,
        "identifier" => (patient["identifier"] as JsonArray ?? []).OfType<JsonObject>().Any(i => Text(i["system"]) + "|" + Text(i["value"]) == value || Text(i["value"]) == value),
        _ => true,
    };
}

fhir.MapGet("/Patient", (HttpRequest http) =>
{
    var terms = http.Query.Where(q => q.Key is "family" or "given" or "birthdate" or "identifier").ToList();
    if (terms.Any(t => t.Key == "birthdate" && !DateOnly.TryParseExact((string?)t.Value, "yyyy-MM-dd", out _))) return Outcome(400, "Ungültiges Geburtsdatum");
    var count = int.TryParse(http.Query["_count"], out var c) ? Math.Clamp(c, 1, 100) : Setting("pageSize");
    var offset = int.TryParse(http.Query["_offset"], out var o) ? Math.Max(0, o) : 0;
    List<JsonObject> found;
    lock (gate) found = patients.Values.Where(p => terms.All(t => Matches(p, t.Key, (string?)t.Value ?? ""))).Select(p => p.DeepClone().AsObject()).ToList();
    var self = $"https://127.0.0.1:{fhirPort}{FhirBase}/Patient?" + string.Join("&", terms.Select(t => t.Key + "=" + Uri.EscapeDataString((string?)t.Value ?? "")));
    var links = new JsonArray(new JsonObject { ["relation"] = "self", ["url"] = self + $"&_count={count}&_offset={offset}" });
    if (offset + count < found.Count) links.Add(new JsonObject { ["relation"] = "next", ["url"] = self + $"&_count={count}&_offset={offset + count}" });
    return Results.Json(new JsonObject
    {
        ["resourceType"] = "Bundle", ["type"] = "searchset", ["total"] = found.Count, ["link"] = links,
        ["entry"] = new JsonArray(found.Skip(offset).Take(count).Select(p => (JsonNode)new JsonObject { ["resource"] = p, ["search"] = new JsonObject { ["mode"] = "match" } }).ToArray()),
    }, contentType: "application/fhir+json");
});

fhir.MapGet("/Patient/{id}", (string id) =>
{
    lock (gate)
        return patients.TryGetValue(id, out var patient) ? Results.Json(patient, contentType: "application/fhir+json") : Outcome(404, "Patient nicht gefunden");
});

// FHIR JSON allows no empty strings and no empty arrays.
static bool Empty(JsonNode? node) => node switch
{
    JsonArray array => array.Count == 0 || array.Any(Empty),
    JsonObject item => item.Any(member => Empty(member.Value)),
    JsonValue value => value.GetValueKind() == JsonValueKind.String && Text(value) == "",
    _ => false,
};

// Stores the resource as the server's profile keeps it: telecom only with the uses it supports.
IResult Store(HttpContext http, string id, JsonObject resource, int version, int status)
{
    if (!http.Request.HasJsonContentType()) return Outcome(415, "Content-Type muss FHIR-JSON sein");
    if (Empty(resource)) return Outcome(400, "Leere Werte sind in FHIR nicht erlaubt");
    if (Text(resource["resourceType"]) != "Patient") return Outcome(400, "Nur Patient-Ressourcen");
    if (resource["birthDate"] is { } birth && !DateOnly.TryParseExact(Text(birth), "yyyy-MM-dd", out _)) return Outcome(400, "Ungültiges Geburtsdatum");
    if (resource["telecom"] is JsonArray telecom)
        foreach (var entry in telecom.OfType<JsonObject>().Where(t => !settings["telecomUses"]!.AsArray().Any(u => Text(u) == Text(t["use"]))).ToList())
            telecom.Remove(entry);
    resource["id"] = id;
    var meta = resource["meta"] as JsonObject ?? new JsonObject();
    meta["versionId"] = version.ToString();
    meta["lastUpdated"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
    resource["meta"] = meta;
    patients[id] = resource;
    http.Response.Headers.Location = $"https://127.0.0.1:{fhirPort}{FhirBase}/Patient/{id}/_history/{version}";
    return Results.Json(resource.DeepClone(), statusCode: status, contentType: "application/fhir+json");
}

fhir.MapPost("/Patient", async (HttpContext http) =>
{
    if (await JsonNode.ParseAsync(http.Request.Body) is not JsonObject resource) return Outcome(400, "Kein JSON-Objekt");
    lock (gate) return Store(http, (nextId++).ToString(), resource, 1, 201);
});

fhir.MapPut("/Patient/{id}", async (HttpContext http, string id) =>
{
    if (await JsonNode.ParseAsync(http.Request.Body) is not JsonObject resource) return Outcome(400, "Kein JSON-Objekt");
    lock (gate)
    {
        if (!patients.TryGetValue(id, out var current)) return Outcome(404, "Patient nicht gefunden");
        var version = int.Parse(Text(current["meta"]?["versionId"]));
        var ifMatch = Regex.Match(http.Request.Headers.IfMatch.ToString(), "^W/\"(.+)\"$");
        if (ifMatch.Success && ifMatch.Groups[1].Value != version.ToString()) return Outcome(412, "Version veraltet");
        return Store(http, id, resource, version + 1, 200);
    }
});

app.Run();

internal sealed class Device(string userCode, string clientId, DateTime expires)
{
    public string UserCode { get; } = userCode;
    public string ClientId { get; } = clientId;
    public DateTime Expires { get; } = expires;
    public DateTime LastPoll { get; set; }
    public int Interval { get; set; }
    public bool Approved { get; set; }
}
