/*
 * Reads, searches, creates and updates FHIR Patient resources over HTTPS and returns them as flat
 * JSON objects built by Fhir.Patient. Every public operation goes through Request, which builds
 * the URL and headers, sends the call through the Transport delegate or Send, and turns HTTP,
 * transport and parse failures into FhirException with a status code. Writes pass through
 * RequestWrite, which also works out the patient id. Update reads the current resource first,
 * checks its version, merges the fields, and sends a PUT with If-Match. It then reads the patient
 * again to report fields that did not take effect. Send builds a fresh HttpClient for each call
 * and validates TLS against a pinned certificate hash (TlsPin) or a CA file.
 */
using System.Net.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SybeRo.T2med;

public sealed class FhirClient : IPatientSource
{
    /// <summary>
    /// When set, Request hands every call to this delegate instead of Send, and any exception other
    /// than FhirException thrown by it becomes a 503.
    /// </summary>
    public Func<FhirCall, FhirReply>? Transport;
    private readonly string _apiKey;
    private readonly string _token;
    private readonly string? _caFile;
    /// <summary>
    /// When present, its token is asked for on each request; _token is used when the session is
    /// absent or returns null.
    /// </summary>
    private readonly OAuthSession? _tokens;
    public bool Demo => false;
    public string BaseUrl { get; }
    public string ContextId { get; }

    public FhirClient(string baseUrl, string apiKey, string token, string contextId = "", string? caFile = null, OAuthSession? tokens = null)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("T2MED_FHIR_BASE_URL muss eine HTTPS-URL ohne Zugangsdaten/Query sein.");
        // Carriage returns and line feeds are refused because both values are later written into
        // HTTP header values.
        foreach (var secret in new[] { apiKey, token })
            if (string.IsNullOrEmpty(secret) || secret.Contains('\r') || secret.Contains('\n'))
                throw new ArgumentException("T2MED_API_KEY und T2MED_OAUTH_TOKEN müssen gesetzt sein.");
        BaseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey;
        _token = token;
        // An explicit null becomes "", so the later ContextId.Length and IsNullOrEmpty checks
        // never see null.
        ContextId = contextId ?? "";
        _caFile = caFile;
        _tokens = tokens;
    }

    public JsonObject Search(string? family, string? given, string? birthdate, bool context)
    {
        Dictionary<string, string> query;
        if (context)
        {
            // A context search ignores the name and birthdate arguments and asks only for the
            // identifier "system|value"; without a ContextId it fails with 409 and makes no call.
            if (string.IsNullOrEmpty(ContextId)) throw new FhirException("T2MED_CONTEXT_ID fehlt.", 409);
            query = new() { ["identifier"] = $"{Fhir.ContextSystem}|{ContextId}" };
        }
        else
        {
            query = new();
            if (!string.IsNullOrEmpty(family)) query["family"] = family;
            if (!string.IsNullOrEmpty(given)) query["given"] = given;
            if (!string.IsNullOrEmpty(birthdate)) query["birthdate"] = birthdate;
            // At least one non-empty criterion is required, otherwise 400 is thrown without a
            // request.
            if (query.Count == 0) throw new FhirException("Suchbegriff oder Patienten-Kontext erforderlich.", 400);
        }

        var bundle = Request("GET", "Patient", query, null, null);
        if (Fhir.Text(bundle["resourceType"]) != "Bundle") throw new FhirException("FHIR-Suche lieferte kein Bundle.", 502);
        var items = new JsonArray();
        if (bundle["entry"] is JsonArray entries)
            foreach (var node in entries)
            {
                // Entries that are malformed or hold anything other than a Patient are skipped
                // silently.
                if (node is not JsonObject entry || entry["resource"] is not JsonObject resource ||
                    Fhir.Text(resource["resourceType"]) != "Patient") continue;
                // Entries whose search mode is "include" are left out of items; entries with any
                // other mode are kept.
                if (Fhir.Text(entry["search"]?["mode"]) != "include") items.Add(Fhir.Patient(resource));
            }
        // hasMore only says that the server offered a "next" link; further pages are not fetched.
        var hasMore = bundle["link"] is JsonArray links && links.Any(l => l is JsonObject link && Fhir.Text(link["relation"]) == "next");
        // Uses the bundle's integer total when present, otherwise the number of kept items, for
        // example three matches plus one included entry with no total gives 3.
        var total = bundle["total"] is JsonValue t && t.TryGetValue<int>(out var n) ? n : items.Count;
        return new JsonObject { ["items"] = items, ["total"] = total, ["hasMore"] = hasMore };
    }

    public JsonObject Get(string id)
    {
        // Only letters, digits, dots and hyphens, 1 to 64 characters, are accepted, and null or
        // empty gives 400 before any network call.
        if (!Regex.IsMatch(id ?? "", "^[A-Za-z0-9.-]{1,64}$")) throw new FhirException("Ungültige FHIR-Patienten-ID.", 400);
        var r = Request("GET", $"Patient/{Uri.EscapeDataString(id)}", null, null, null);
        if (Fhir.Text(r["resourceType"]) != "Patient") throw new FhirException("FHIR-Antwort ist kein Patient.", 502);
        return Fhir.Patient(r);
    }

    /// <summary>
    /// Same checks as Get, but returns the unconverted resource so Update can read meta.versionId
    /// and merge into the full server copy.
    /// </summary>
    private JsonObject Resource(string id)
    {
        if (!Regex.IsMatch(id ?? "", "^[A-Za-z0-9.-]{1,64}$")) throw new FhirException("Ungültige FHIR-Patienten-ID.", 400);
        var resource = Request("GET", $"Patient/{Uri.EscapeDataString(id)}", null, null, null);
        if (Fhir.Text(resource["resourceType"]) != "Patient") throw new FhirException("FHIR-Antwort ist kein Patient.", 502);
        return resource;
    }

    public JsonObject Create(JsonObject fields)
    {
        // When a ContextId is configured, the identifier list is replaced by the single context
        // identifier, overriding any identifier that came in through fields.
        var payload = Fhir.Merge(new JsonObject { ["resourceType"] = "Patient" }, fields);
        if (ContextId.Length > 0)
            payload["identifier"] = new JsonArray(new JsonObject
            {
                ["system"] = Fhir.ContextSystem,
                ["value"] = ContextId
            });
        return RequestWrite("POST", "Patient", payload, null);
    }

    public JsonObject Update(string id, JsonObject fields)
    {
        Fhir.Validate(fields);
        // Both versions pass through ShortVersion before comparison; a mismatch throws 409 before
        // anything is written.
        var version = Fhir.ShortVersion(Fhir.Text(fields["version"]));
        var current = Resource(id);
        if (Fhir.ShortVersion(Fhir.Text(current["meta"]?["versionId"])) != version)
            throw new FhirException("Versionskonflikt: Patient erneut laden.", 409);
        var payload = Fhir.Merge(current, fields);
        // The If-Match header lets the server refuse the PUT if the patient changed after the read
        // above.
        var response = RequestWrite("PUT", $"Patient/{id}", payload, version);
        response["patientId"] = id;
        JsonObject after;
        // A failed re-read does not undo the write; the reply then carries item null and
        // verificationPending true.
        try { after = Get(id); }
        catch (FhirException) { response["item"] = null; response["verificationPending"] = true; return response; }
        response["item"] = after;
        var before = Fhir.Patient(current);
        var intended = Fhir.Patient(payload);
        var unapplied = new JsonArray();
        // A field counts as unapplied only if the merge meant to change it and the re-read value
        // differs from the intended one. For example, lastName "Meyer" to "Maier" that still reads
        // "Meyer" is listed. Values are compared as JSON text, with a missing field treated as
        // "null".
        foreach (var f in new[] { "firstName", "lastName", "birthDate", "gender", "streetName", "houseNumber", "postalCode", "city", "phone", "mobile", "email" })
        {
            var attempted = before[f]?.ToJsonString() ?? "null";
            var wanted = intended[f]?.ToJsonString() ?? "null";
            var actual = after[f]?.ToJsonString() ?? "null";
            if (attempted != wanted && actual != wanted) unapplied.Add(f);
        }
        response["unappliedFields"] = unapplied;
        return response;
    }

    /// <summary>
    /// Always throws 405, whatever the arguments.
    /// </summary>
    public JsonObject Delete(string id, string version)
        => throw new FhirException("Patienten-Löschen ist in der T2med-FHIR-API nicht dokumentiert und wird nicht angeboten.", 405);

    private JsonObject RequestWrite(string method, string path, JsonObject body, string? version)
    {
        var raw = Request(method, path, null, body, version, out var location);
        // An OperationOutcome with a fatal or error issue gives 422; one with only warnings
        // passes, leaving item null.
        if (Fhir.Text(raw["resourceType"]) == "OperationOutcome" && raw["issue"] is JsonArray issues &&
            issues.Any(i => i is JsonObject o && (Fhir.Text(o["severity"]) == "fatal" || Fhir.Text(o["severity"]) == "error")))
            throw new FhirException("T2med hat die Änderung abgelehnt.", 422);
        var patientId = Fhir.Text(raw["id"]);
        // With no id in the body, the id is taken from the Location path, so
        // ".../Patient/123/_history/2" yields "123". An empty Location is replaced by a URL whose
        // path cannot match, leaving patientId null.
        if (patientId.Length == 0)
        {
            var m = Regex.Match(new Uri(location.Length > 0 ? location : "https://invalid/", UriKind.Absolute).AbsolutePath,
                @"/Patient/([A-Za-z0-9.-]{1,64})(?:/_history/[A-Za-z0-9.-]+)?$");
            if (m.Success) patientId = m.Groups[1].Value;
        }
        return new JsonObject
        {
            ["success"] = true,
            ["patientId"] = patientId.Length == 0 ? null : patientId,
            ["item"] = Fhir.Text(raw["resourceType"]) == "Patient" ? Fhir.Patient(raw) : null
        };
    }

    /// <summary>
    /// Overload for callers that do not need the Location header.
    /// </summary>
    private JsonObject Request(string method, string path, Dictionary<string, string>? query, JsonObject? body, string? version)
        => Request(method, path, query, body, version, out _);

    private JsonObject Request(string method, string path, Dictionary<string, string>? query, JsonObject? body, string? version, out string location)
    {
        var url = BaseUrl + "/" + path;
        // Keys and values are percent-encoded with spaces turned into "+", so given "Anna Lena"
        // becomes given=Anna+Lena.
        if (query != null && query.Count > 0)
            url += "?" + string.Join("&", query.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value).Replace("%20", "+", StringComparison.Ordinal)}"));
        // The token is fetched again on every request rather than cached in this class.
        var token = _tokens?.GetToken(false) ?? _token;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Accept"] = "application/fhir+json",
            ["X-API-Key"] = _apiKey,
            ["Authorization"] = "Bearer " + token,
            ["X-FHIR-Profile"] = Fhir.Profile,
        };
        byte[]? content = null;
        // Prefer return=representation asks the server to return the written resource, which
        // RequestWrite needs for the id and item.
        if (body != null)
        {
            content = Encoding.UTF8.GetBytes(body.ToJsonString(Fhir.Json));
            headers["Content-Type"] = "application/fhir+json";
            headers["Prefer"] = "return=representation";
            headers["X-TreatWarningAsError"] = "true";
        }
        // The version is sent as a weak ETag, so version "3" becomes W/"3".
        if (version != null) headers["If-Match"] = "W/\"" + version + "\"";
        FhirReply response;
        try
        {
            response = Transport != null
                ? Transport(new FhirCall { Method = method, Url = url, Body = content, Headers = headers })
                : Send(url, method, content, headers);
        }
        catch (FhirException) { throw; }
        catch (Exception) { throw new FhirException("T2med nicht erreichbar oder TLS-Zertifikat nicht vertrauenswürdig.", 503); }
        location = response.Location ?? "";
        // Listed statuses keep their own code and message, and every other non-2xx status becomes
        // 502, so a server 500 reaches callers as 502.
        if (response.Status is < 200 or >= 300)
        {
            var messages = new Dictionary<int, string>
            {
                [401] = "T2med-Token fehlt oder ist abgelaufen.", [403] = "T2med-Drittanbieter/API-Key nicht freigeschaltet.",
                [404] = "FHIR-Ressource nicht gefunden.", [409] = "Versionskonflikt: Patient erneut laden.",
                [412] = "Versionskonflikt: Patient erneut laden.", [400] = "T2med hat die Patientendaten abgelehnt.",
                [422] = "Patientendaten entsprechen nicht dem T2med-Profil."
            };
            throw new FhirException(messages.TryGetValue(response.Status, out var msg) ? msg : "T2med-FHIR-Anfrage abgelehnt.", messages.ContainsKey(response.Status) ? response.Status : 502);
        }
        JsonObject parsed;
        try
        {
            // An empty body parses as "{}", while a JSON array or scalar and unparsable text each
            // give 502.
            parsed = JsonNode.Parse(string.IsNullOrEmpty(response.Body) ? "{}" : response.Body!) as JsonObject ?? throw new FhirException("Unerwartete FHIR-Antwort.", 502);
        }
        catch (FhirException) { throw; }
        catch (Exception) { throw new FhirException("Ungültige FHIR-JSON-Antwort.", 502); }
        // On a GET an OperationOutcome counts as an error; for writes it is returned so
        // RequestWrite can inspect its issues.
        if (method == "GET" && Fhir.Text(parsed["resourceType"]) == "OperationOutcome")
            throw new FhirException("Unerwartete FHIR-Antwort.", 502);
        return parsed;
    }

    // A vendor CA file or the pinned install certificate switches to a validation callback
    // for that server; without either, the default validation applies.
    private FhirReply Send(string url, string method, byte[]? body, Dictionary<string, string> headers)
    {
        // Redirects are not followed, so a 3xx reaches Request as a non-2xx status and becomes
        // 502.
        var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };
        // The install pin is looked up only when no CA file is configured, so a CA file takes
        // precedence over a pin.
        var pin = string.IsNullOrEmpty(_caFile) ? T2medInstall.Pin(BaseUrl) : null;
        // With a pin, chain and host-name errors are ignored and the connection is accepted only
        // when the SHA-256 of the certificate's DER bytes matches.
        if (!string.IsNullOrEmpty(pin))
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null && TlsPin.Matches(cert.RawData, pin);
        else if (!string.IsNullOrEmpty(_caFile))
        {
            var trust = new X509Certificate2Collection();
            trust.ImportFromPem(File.ReadAllText(_caFile!));
            // The CA file replaces only the trusted roots; the host name must still match the certificate.
            handler.ServerCertificateCustomValidationCallback = (_, cert, chain, errors) =>
            {
                // A host-name mismatch fails at once; other policy errors are set aside and the
                // chain is rebuilt against the CA file's roots.
                if (cert == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
                using var custom = new X509Chain();
                custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                custom.ChainPolicy.CustomTrustStore.AddRange(trust);
                custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return custom.Build(cert);
            };
        }
        // The 15-second timeout raises an exception that Request turns into 503.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        var req = new HttpRequestMessage(new HttpMethod(method), url);
        foreach (var kv in headers) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        // Content-Type is a content header, which the request headers refuse, so it goes on the body.
        if (body != null) { req.Content = new ByteArrayContent(body); req.Content.Headers.TryAddWithoutValidation("Content-Type", headers["Content-Type"]); }
        using var rsp = http.Send(req);
        var bytes = rsp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // The limit is 8 << 20 = 8,388,608 bytes, checked after the whole body has been read.
        if (bytes.Length > 8 << 20) throw new FhirException("FHIR-Antwort überschreitet das Größenlimit.", 503);
        return new FhirReply { Status = (int)rsp.StatusCode, Body = Encoding.UTF8.GetString(bytes), Location = rsp.Headers.Location?.ToString() ?? "" };
    }
}

/// <summary>
/// Compares a certificate's SHA-256 fingerprint with a configured hex pin.
/// </summary>
public static class TlsPin
{
    public static bool Matches(byte[] certificate, string pin)
    {
        if (certificate == null || string.IsNullOrEmpty(pin)) return false;
        // The pin may contain colons and either case, so "AB:CD:…" and "abcd…" match the same
        // lowercase 64-character hex digest.
        var actual = Convert.ToHexString(SHA256.HashData(certificate)).ToLowerInvariant();
        var expected = pin.Replace(":", "", StringComparison.Ordinal).ToLowerInvariant();
        // A pin of the wrong length fails before the constant-time comparison of the two ASCII
        // strings.
        return expected.Length == actual.Length &&
               CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected));
    }
}
