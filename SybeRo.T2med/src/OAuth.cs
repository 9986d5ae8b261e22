/*
 * Obtains and renews OAuth bearer tokens from the auth server that runs beside the installed T2med
 * FHIR server. DeviceFlow checks the configured server URL against the installed one and derives
 * an auth origin on port 16596 of the same host. It posts form-encoded requests there with HTTP
 * Basic client credentials, either through the device grant (Start, then repeated Poll) or through
 * a direct username/password grant. OAuthSession wraps a flow and a first token response, caches
 * the access token until shortly before expiry, and renews it via client credentials, a refresh
 * token or a passwordless login. Persist saves the renewal inputs to a CredentialStore, and
 * Restore rebuilds a session from them.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace SybeRo.T2med;

public sealed class DeviceFlow : ITokenFlow
{
    /// <summary>
    /// Substituted only when the demo flag is set, the client id is the default and no key was
    /// supplied.
    /// </summary>
    public const string DemoApiKey = "7QwD4782mIWHhVPzYA1MDVHh4KGpEfW4vwnsECyR8QU";
    /// <summary>
    /// When set, Request hands the path and form data to this delegate and returns its result, so
    /// no HTTP traffic happens at all.
    /// </summary>
    public Func<string, Dictionary<string, string>, JsonObject> Transport;
    private readonly string _authorization;
    private readonly string _auth;
    private string _deviceCode;
    /// <summary>
    /// Absolute deadline in seconds on the Monotonic clock, not wall time; _nextPoll uses the same
    /// clock.
    /// </summary>
    private double _expires;
    /// <summary>
    /// Seconds between polls, clamped to 5..60 by Start and raised by 5 on every slow_down answer.
    /// </summary>
    private int _interval;
    private double _nextPoll;
    /// <summary>
    /// Non-empty means the session may renew by calling DirectToken with this user and an empty
    /// password; DirectToken sets or clears it.
    /// </summary>
    public string PasswordlessUser { get; set; } = "";

    public string Base { get; }
    public string ApiKey { get; }
    public string ClientId { get; }
    public string ClientSecret { get; }
    public int Interval => _interval;
    public JsonObject TokenResult { get; private set; }
    private readonly object _gate = new();

    /// <summary>
    /// Base falls back to the installed URL and must be https, with no user info, query or
    /// fragment, and with path /aps/fhir/api/r4 (a trailing slash is allowed). Its host and port
    /// must equal the installed server's, so only that server is accepted.
    /// </summary>
    public DeviceFlow(IReadOnlyDictionary<string, string> fields, bool demo = false)
    {
        Base = Field(fields, "serverUrl");
        if (Base.Length == 0) Base = T2medInstall.Url();
        if (!Uri.TryCreate(Base, UriKind.Absolute, out Uri baseUri)
            || !Uri.TryCreate(T2medInstall.Url(), UriKind.Absolute, out Uri installedUri)
            || baseUri.Scheme != "https"
            || string.IsNullOrEmpty(baseUri.Host)
            || baseUri.UserInfo.Length > 0
            || baseUri.Query.Length > 0
            || baseUri.Fragment.Length > 0
            || baseUri.AbsolutePath.TrimEnd('/') != "/aps/fhir/api/r4"
            || baseUri.Host != installedUri.Host
            || baseUri.Port != installedUri.Port)
            throw new FhirException("OAuth nur am installierten T2med-Server erlaubt.", 400);
        // An IPv6 literal comes back from Uri.DnsSafeHost without brackets. It needs them again
        // before a port can be appended, so "::1" becomes "[::1]".
        string httpHost = baseUri.DnsSafeHost.Contains(':') ? "[" + baseUri.DnsSafeHost + "]" : baseUri.Host;
        // The auth origin keeps Base's host but always uses port 16596, whatever port Base has.
        _auth = "https://" + httpHost + ":16596";
        ClientId = Field(fields, "clientId");
        if (ClientId.Length == 0) ClientId = "t2demo";
        ClientSecret = Field(fields, "clientSecret");
        PasswordlessUser = Field(fields, "passwordlessUser");
        ApiKey = Field(fields, "apiKey");
        if (demo && ClientId == "t2demo" && ApiKey.Length == 0) ApiKey = DemoApiKey;
        string[] values = { ClientSecret, ApiKey, ClientId };
        // A colon in the client id would make the Basic credential split ambiguous; control
        // characters below 32 and values over 16384 chars are rejected too.
        if (ClientSecret.Length == 0 || ApiKey.Length == 0 || ClientId.Length == 0 || ClientId.Contains(':')
            || values.Any(v => v.Length > 16384 || v.Any(c => c < 32)))
            throw new FhirException("Client Secret und API-Key erforderlich.", 400);
        // Built once here, e.g. "t2demo:secret" is UTF-8 encoded and base64'd, and sent on every
        // Request.
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret));
    }

    /// <summary>
    /// A null dictionary, a missing key and a null value all yield "".
    /// </summary>
    private static string Field(IReadOnlyDictionary<string, string> fields, string key)
        => fields != null && fields.TryGetValue(key, out string value) ? value ?? "" : "";

    /// <summary>
    /// Returns the parsed JSON object, including OAuth error bodies with recognised codes, so
    /// callers must inspect "error". Transport failures, bodies over 64 KiB, non-JSON bodies and
    /// unrecognised errors throw instead.
    /// </summary>
    public JsonObject Request(string path, Dictionary<string, string> data)
    {
        if (Transport != null) return Transport(path, data);
        // Form body with each key and value percent-escaped and null values sent as empty, e.g.
        // {"a":"x y"} becomes "a=x%20y".
        byte[] body = Encoding.UTF8.GetBytes(string.Join("&", data.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? ""))));
        // When T2MED_CA_FILE is set, no pin is looked up and the server chain is checked against
        // that CA instead.
        string testCa = Environment.GetEnvironmentVariable("T2MED_CA_FILE");
        string pin = string.IsNullOrEmpty(testCa) ? T2medInstall.Pin(_auth) : null;
        // Proxies and redirects are off, so the request reaches only _auth.
        var handler = new HttpClientHandler() { UseProxy = false, AllowAutoRedirect = false };
        // With a pin, policy errors are ignored and only a certificate whose raw bytes match the
        // pin is accepted. With a test CA, the host name must match and the chain must build to
        // that CA. With neither, the handler's default validation applies.
        if (!string.IsNullOrEmpty(pin))
            handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null && TlsPin.Matches(cert.RawData, pin);
        else if (!string.IsNullOrEmpty(testCa)) handler.ServerCertificateCustomValidationCallback = (_, cert, _, errors) => cert != null
            && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && TrustsTestCa(cert, testCa);
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var req = new HttpRequestMessage(HttpMethod.Post, _auth + path) { Content = new ByteArrayContent(body) };
        req.Headers.TryAddWithoutValidation("Authorization", _authorization);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
        HttpResponseMessage response;
        // Any send failure, such as the 15 s timeout, a refused connection or a rejected
        // certificate, becomes a 502.
        try { response = client.Send(req); }
        catch (Exception) { throw new FhirException("OAuth-Server auf Port 16596 nicht erreichbar oder TLS-Zertifikat nicht vertrauenswürdig.", 502); }
        using (response)
        {
            byte[] raw = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            if (raw.Length > 65536) throw new FhirException("OAuth-Server auf Port 16596 nicht erreichbar oder TLS-Zertifikat nicht vertrauenswürdig.", 502);
            JsonObject result = null;
            // An empty body or JSON that is not an object leaves result null.
            try { if (raw.Length > 0) result = JsonNode.Parse(raw) as JsonObject; }
            catch (Exception)
            {
                // A 5xx with an unparsable body raises OAuthServerException, which Renew treats as
                // a cue to try passwordless login.
                if ((int)response.StatusCode >= 500)
                    throw new OAuthServerException("Der T2med-OAuth-Server meldet einen internen Fehler.", 503);
                throw new FhirException("OAuth-Server auf Port 16596 nicht erreichbar oder TLS-Zertifikat nicht vertrauenswürdig.", 502);
            }
            if (result == null)
            {
                if ((int)response.StatusCode >= 500)
                    throw new OAuthServerException("Der T2med-OAuth-Server meldet einen internen Fehler.", 503);
                throw new FhirException("OAuth-Server hat die Anfrage abgelehnt.", 502);
            }
            // Trace: 400 invalid_grant is returned; 503 slow_down is returned; 502 with no error
            // or with server_error throws OAuthServerException. A 400 server_error is returned, a
            // 400 with an unknown code throws 502, and a 3xx or 4xx without an error code throws
            // 502.
            var knownErrors = new HashSet<string>(StringComparer.Ordinal) { "invalid_client", "invalid_grant", "invalid_scope", "invalid_request",
                "unauthorized_client", "unsupported_grant_type", "authorization_pending", "slow_down", "expired_token", "access_denied" };
            string oauthError = Fhir.Text(result["error"]);
            if ((int)response.StatusCode >= 500 && (oauthError.Length == 0 || !knownErrors.Contains(oauthError)))
                throw new OAuthServerException("Der T2med-OAuth-Server meldet einen internen Fehler.", 503);
            if (oauthError.Length > 0 && !knownErrors.Contains(oauthError) && oauthError != "server_error" && oauthError != "temporarily_unavailable") throw new FhirException("OAuth-Server hat die Anfrage abgelehnt.", 502);
            if ((int)response.StatusCode >= 300 && oauthError.Length == 0) throw new FhirException("OAuth-Server hat die Anfrage abgelehnt.", 502);
            return result;
        }
    }

    /// <summary>
    /// Builds the chain with only the CA from the file as root and no revocation check; an
    /// unreadable file or any other exception gives false.
    /// </summary>
    private static bool TrustsTestCa(X509Certificate2 cert, string caFile)
    {
        try
        {
            using var ca = new X509Certificate2(caFile);
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(cert);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Direkte Anmeldung mit T2med-Benutzername und Passwort.</summary>
    public JsonObject DirectToken(string username, string password)
    {
        // Username must be 1..500 chars; the password may be empty but not null; neither may
        // contain control characters.
        if (string.IsNullOrEmpty(username) || username.Length > 500 || password == null || password.Length > 16384
            || (username + password).Any(c => c < 32))
            throw new FhirException("T2med-Benutzername und gültiges Passwortfeld erforderlich.", 400);
        JsonObject result = Request("/oauth2/token", new Dictionary<string, string>
        {
            ["grant_type"] = "custom_lifetime_username_password", ["username"] = username,
            ["password"] = password, ["scope"] = "t2med/aps/fhir",
        });
        // Request already rejected unrecognised codes, so this only maps recognised ones to
        // statuses.
        string oauthError = Fhir.Text(result["error"]);
        if (oauthError == "unauthorized_client" || oauthError == "unsupported_grant_type")
            throw new FhirException("Dieser T2med-Zugang erlaubt keine direkte Benutzeranmeldung. OAuth im Browser wählen.", 403);
        if (oauthError == "invalid_client")
            throw new FhirException("T2med-Zugang abgelehnt. Client Secret und Client-ID prüfen.", 401);
        if (oauthError == "invalid_grant" || oauthError == "access_denied")
            throw new FhirException("T2med-Benutzeranmeldung abgelehnt. Benutzername und Passwort prüfen.", 401);
        if (oauthError.Length > 0) throw new FhirException("T2med hat die direkte Anmeldung abgelehnt.", 403);
        // An empty password marks the user as passwordless so later renewals can repeat this call;
        // a real password clears the mark, so it is never needed again.
        PasswordlessUser = password.Length == 0 ? username : "";
        return result;
    }

    /// <summary>
    /// Must precede Poll, because it sets _deviceCode, _interval and _expires.
    /// </summary>
    public JsonObject Start()
    {
        JsonObject result = Request("/oauth2/device_authorization",
            new Dictionary<string, string> { ["client_id"] = ClientId, ["scope"] = "t2med/aps/fhir" });
        if (Fhir.Text(result["error"]).Length > 0) throw new FhirException("OAuth-Client abgelehnt. Client-ID und Client Secret prüfen.", 401);
        try
        {
            _deviceCode = Fhir.Text(result["device_code"]);
            string userCode = Fhir.Text(result["user_code"]);
            // The complete URI, which embeds the user code, is preferred over the plain one.
            string verificationUrl = Fhir.Text(result["verification_uri_complete"]);
            if (verificationUrl.Length == 0) verificationUrl = Fhir.Text(result["verification_uri"]);
            Uri verificationUri = new(verificationUrl);
            Uri authUri = new(_auth);
            // The verification page must be https on the auth host and port 16596 without user
            // info. A malformed URL throws from new Uri, and every such failure becomes 502
            // through the catch below.
            if (verificationUri.Scheme != "https" || verificationUri.Host != authUri.Host
                || verificationUri.Port != 16596 || verificationUri.UserInfo.Length > 0
                || _deviceCode.Length == 0 || userCode.Length == 0) throw new InvalidOperationException();
            // A missing or non-integer interval becomes 5; e.g. 2 becomes 5 and 120 becomes 60.
            _interval = Math.Clamp(result["interval"] is JsonValue iv && iv.TryGetValue(out int i) ? i : 5, 5, 60);
            // expires_in is required as an integer and is clamped to 1..3600 seconds.
            int expiresIn = result["expires_in"] is JsonValue ev && ev.TryGetValue(out int e)
                ? e : throw new InvalidOperationException();
            _expires = Monotonic() + Math.Clamp(expiresIn, 1, 3600);
            return new JsonObject { ["verificationUrl"] = verificationUrl, ["userCode"] = userCode, ["interval"] = _interval, ["state"] = "pending" };
        }
        catch (FhirException) { throw; }
        catch (Exception) { throw new FhirException("Ungültige OAuth-Autorisierungsantwort.", 502); }
    }

    /// <summary>
    /// Returns null while approval is pending and the access token once granted. Before Start,
    /// _expires is 0, so the call throws 410.
    /// </summary>
    public string Poll()
    {
        lock (_gate)
        {
        double now = Monotonic();
        if (now >= _expires) throw new FhirException("OAuth-Code abgelaufen. Anmeldung erneut starten.", 410);
        // Calls made before the interval has passed return null without network traffic, so
        // callers may poll as often as they like.
        if (now < _nextPoll) return null;
        // The next slot is reserved before the request, so a throwing request still enforces the
        // wait.
        _nextPoll = now + _interval;
        JsonObject result = Request("/oauth2/token", new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code", ["device_code"] = _deviceCode
        });
        string error = Fhir.Text(result["error"]);
        if (error == "authorization_pending") return null;
        // E.g. an interval of 5 becomes 10, measured from after this response.
        if (error == "slow_down") { _interval += 5; _nextPoll = Monotonic() + _interval; return null; }
        if (error.Length > 0) throw new FhirException("OAuth-Freigabe abgelehnt oder abgelaufen. Anmeldung erneut starten.", 401);
        string access = Fhir.Text(result["access_token"]);
        if (access.Length == 0 || Fhir.Text(result["token_type"]).ToLowerInvariant() != "bearer")
            throw new FhirException("OAuth-Server liefert keinen gültigen Bearer-Token.", 502);
        // Kept whole so the session can read refresh_token and expires_in from it.
        TokenResult = result;
        return access;
        }
    }

    /// <summary>
    /// Seconds from Stopwatch ticks, unaffected by wall-clock changes; it is also the session's
    /// default clock.
    /// </summary>
    public static double Monotonic() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
}

/// <summary>Bearer-Sitzung mit automatischer Erneuerung und optionaler Speicherung der Anmeldung.</summary>
public sealed class OAuthSession
{
    /// <summary>
    /// When set, Restore builds flows through this instead of new DeviceFlow.
    /// </summary>
    public static Func<IReadOnlyDictionary<string, string>, bool, ITokenFlow> FlowFactory;
    private string _token, _refresh;
    /// <summary>
    /// Clock time after which GetToken renews instead of returning the cached token.
    /// </summary>
    private double _renewAt;
    /// <summary>
    /// Set by a successful Persist, so every later renewal re-saves a possibly rotated refresh
    /// token.
    /// </summary>
    private bool _persist;
    private readonly Func<double> _clock;
    public ITokenFlow Flow { get; }
    public string Grant { get; }
    public CredentialStore Store { get; }
    private readonly object _gate = new();

    /// <summary>
    /// Apply validates the first response here, so an invalid result throws before a session
    /// exists.
    /// </summary>
    public OAuthSession(ITokenFlow flow, JsonObject result, string grant = "device",
        CredentialStore store = null, Func<double> clock = null)
    {
        if (grant != "device" && grant != "client_credentials") throw new FhirException("Nicht unterstützte OAuth-Anmeldung.", 400);
        Flow = flow; Grant = grant; Store = store; _clock = clock ?? DeviceFlow.Monotonic; Apply(result);
    }

    public bool Renewable { get { lock (_gate) return Grant == "client_credentials" || !string.IsNullOrEmpty(_refresh)
        || !string.IsNullOrEmpty(Flow.PasswordlessUser); } }

    /// <summary>
    /// Apply assigns state only after all its checks pass, so a failed renewal leaves the previous
    /// token and refresh token in place.
    /// </summary>
    public string GetToken(bool force = false)
    {
        lock (_gate)
        {
        if (!force && _clock() < _renewAt) return _token;
        JsonObject result = Renew(Flow, Grant, _refresh);
        Apply(result);
        if (_persist) Persist();
        return _token;
        }
    }

    /// <summary>Speichert Auth-Server, Client-Zugangsdaten, Grant und Refresh-Token im Credential-Store.</summary>
    public bool Persist()
    {
        lock (_gate)
        {
        // Saves nothing and returns false without a store or without any way to renew.
        if (Store == null || !Renewable) return false;
        try
        {
            // The keys written here are exactly the ones Restore accepts.
            Store.Save(new Dictionary<string, string>
        {
            ["serverUrl"] = Flow.Base, ["clientId"] = Flow.ClientId, ["clientSecret"] = Flow.ClientSecret,
            ["apiKey"] = Flow.ApiKey, ["refreshToken"] = _refresh ?? "", ["grant"] = Grant,
            ["passwordlessUser"] = Flow.PasswordlessUser ?? ""
        });
        }
        catch (StoreException) { throw new FhirException("Die OAuth-Anmeldung konnte nicht sicher gespeichert werden.", 503); }
        _persist = true;
        return true;
        }
    }

    /// <summary>
    /// Returns null when the store is empty. Otherwise the six required keys must be present,
    /// passwordlessUser is optional, no other key or null value may appear, and grant must be
    /// device or client_credentials.
    /// </summary>
    public static OAuthSession Restore(CredentialStore store, bool demo = false)
    {
        Dictionary<string, string> fields;
        try { fields = store.Load(); }
        catch (StoreException) { throw new FhirException("Die gespeicherte OAuth-Anmeldung konnte nicht geladen werden.", 503); }
        if (fields == null) return null;
        string[] required = { "serverUrl", "clientId", "clientSecret", "apiKey", "refreshToken", "grant" };
        var allowed = new HashSet<string>(StringComparer.Ordinal) { "serverUrl", "clientId", "clientSecret", "refreshToken", "apiKey", "grant", "passwordlessUser" };
        if (required.Any(k => !fields.ContainsKey(k)) || fields.Keys.Any(k => !allowed.Contains(k))
            || fields["grant"] is not ("device" or "client_credentials")
            || fields.Values.Any(v => v == null)) throw new FhirException("Die gespeicherte OAuth-Anmeldung ist ungültig. Erneute Anmeldung erforderlich.", 401);
        ITokenFlow flow = FlowFactory == null ? new DeviceFlow(fields, demo) : FlowFactory(fields, demo);
        // Renews immediately, so a restored session never reuses an old access token.
        JsonObject result = Renew(flow, fields["grant"], fields["refreshToken"]);
        // Needed because Apply would otherwise fall back to the new session's null refresh token
        // when the server does not rotate it.
        if (result["refresh_token"] == null && !string.IsNullOrEmpty(fields["refreshToken"]))
            result["refresh_token"] = fields["refreshToken"];
        return new OAuthSession(flow, result, fields["grant"], store);
    }

    /// <summary>
    /// The choice runs in this order: client_credentials, then a valid refresh token, then a
    /// passwordless user, else 401.
    /// </summary>
    private static JsonObject Renew(ITokenFlow flow, string grant, string refresh)
    {
        JsonObject result;
        if (grant == "client_credentials")
            result = flow.Request("/oauth2/token", new Dictionary<string, string>
            { ["grant_type"] = "client_credentials", ["scope"] = "t2med/aps/fhir" });
        else if (Valid(refresh))
        {
            try
            {
                result = flow.Request("/oauth2/token", new Dictionary<string, string>
                    { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh });
            }
            catch (OAuthServerException)
            {
                // Passwordless fallback applies only to the device grant, with a passwordless
                // user, after a 5xx-style OAuthServerException.
                if (grant != "device" || string.IsNullOrEmpty(flow.PasswordlessUser)) throw;
                result = flow.DirectToken(flow.PasswordlessUser, "");
            }
        }
        else if (!string.IsNullOrEmpty(flow.PasswordlessUser)) result = flow.DirectToken(flow.PasswordlessUser, "");
        else throw new FhirException("T2med liefert keinen Refresh-Token. Erneute Anmeldung erforderlich.", 401);
        Check(result);
        return result;
    }

    /// <summary>
    /// A null result gives 502; known OAuth codes map to 401 or 503, and any other code gives 502.
    /// </summary>
    private static void Check(JsonObject result)
    {
        if (result == null) throw new FhirException("Ungültige OAuth-Tokenantwort.", 502);
        string error = Fhir.Text(result["error"]);
        if (error == "invalid_grant") throw new FhirException("Die OAuth-Freigabe ist nicht mehr gültig. Erneute Anmeldung erforderlich.", 401);
        if (error is "invalid_client" or "unauthorized_client" or "access_denied" or "invalid_scope")
            throw new FhirException("OAuth-Anmeldung abgelehnt. Client-ID, Client Secret und Freigabe prüfen.", 401);
        if (error is "server_error" or "temporarily_unavailable")
            throw new FhirException("Der T2med-OAuth-Dienst ist vorübergehend nicht verfügbar.", 503);
        if (error.Length > 0) throw new FhirException("Der OAuth-Server hat die Token-Erneuerung abgelehnt.", 502);
    }

    private void Apply(JsonObject result)
    {
        Check(result);
        string access = Fhir.Text(result["access_token"]);
        string type = Fhir.Text(result["token_type"]);
        if (!Valid(access) || type.ToLowerInvariant() != "bearer")
            throw new FhirException("OAuth-Server liefert keinen gültigen Bearer-Token.", 502);
        // A refresh_token key in the response replaces the stored one, and an empty value clears
        // it; without the key the current one is kept.
        string refresh = result.ContainsKey("refresh_token") ? Fhir.Text(result["refresh_token"]) : _refresh ?? "";
        if (refresh.Length > 0 && !Valid(refresh))
            throw new FhirException("OAuth-Server liefert keinen gültigen Refresh-Token.", 502);
        // expires_in must be a positive finite JSON number; booleans are rejected explicitly.
        if (result["expires_in"] is not JsonValue ttlValue || ttlValue.ToJsonString() is "true" or "false"
            || !TryFinite(ttlValue, out double ttl) || ttl <= 0)
            throw new FhirException("OAuth-Server liefert keine gültige Token-Laufzeit.", 502);
        double now = _clock();
        // E.g. a ttl of 3600 renews at now+3570 and a ttl of 20 renews at now+18 (a 10% margin).
        double margin = ttl > 60 ? 30 : ttl * .1;
        _token = access; _refresh = refresh; _renewAt = now + ttl - margin;
    }

    /// <summary>
    /// The double is tried first; int and long are fallbacks for values that were built from
    /// integers in code.
    /// </summary>
    private static bool TryFinite(JsonValue value, out double ttl)
    {
        ttl = 0;
        if (value.TryGetValue(out ttl)) return double.IsFinite(ttl);
        if (value.TryGetValue(out int i)) { ttl = i; return true; }
        if (value.TryGetValue(out long l)) { ttl = l; return true; }
        return false;
    }

    /// <summary>
    /// 1..65536 chars of printable ASCII without spaces.
    /// </summary>
    private static bool Valid(string value) => !string.IsNullOrEmpty(value) && value.Length <= 65536
        && value.All(c => c >= 33 && c <= 126);
}
