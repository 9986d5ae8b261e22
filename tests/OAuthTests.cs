/*
 * Tests the OAuth side against the installed server. DeviceFlow accepts only the server URL read
 * from this machine, and runs both the device code flow and the direct password grant.
 * OAuthSession reuses, renews, persists and restores tokens, and T2medInstall reads the URL, the
 * certificate pin and the role. Several tests set static overrides or environment variables that
 * every test shares, and reset them in finally.
 */
using SybeRo.T2med;

public sealed class DeviceFlowTests
{
    [Fact]
    public void OnlyTheInstalledServerIsAsked()
    {
        // A foreign host, another FHIR version path and plain http are each refused with 400.
        foreach (var url in new[] { "https://example.org/aps/fhir/api/r4", T2medInstall.Url().Replace("/r4", "/r5"), T2medInstall.Url().Replace("https", "http") })
            Assert.Equal(400, Assert.Throws<FhirException>(() => new DeviceFlow(new Dictionary<string, string> { ["serverUrl"] = url, ["clientSecret"] = "s", ["apiKey"] = "k" })).Status);
        // A configuration without apiKey is refused with 400, unless demo is set; then DemoApiKey
        // is used.
        Assert.Equal(400, Assert.Throws<FhirException>(() => new DeviceFlow(new Dictionary<string, string> { ["clientSecret"] = "s" })).Status);
        Assert.Equal(DeviceFlow.DemoApiKey, new DeviceFlow(new Dictionary<string, string> { ["clientSecret"] = "s" }, demo: true).ApiKey);
        // UrlOverride replaces the URL read from the installation. With the IPv6 loopback host,
        // Start accepts a verification URL on another port of that host.
        T2medInstall.UrlOverride = () => "https://[::1]:16567/aps/fhir/api/r4";
        try
        {
            var flow = new DeviceFlow(new Dictionary<string, string> { ["clientSecret"] = "s", ["apiKey"] = "k" });
            // Transport replaces the HTTP call, so Start's reply is given here without a server.
            flow.Transport = (_, _) => new JsonObject { ["device_code"] = "d", ["user_code"] = "U", ["verification_uri_complete"] = "https://[::1]:16596/oauth2/device?user_code=U", ["expires_in"] = 600 };
            Assert.Equal("U", (string)flow.Start()["userCode"]!);
        }
        finally { T2medInstall.UrlOverride = null; }
    }

    [Fact]
    public void TheDeviceCodeIsPolledUntilApproved()
    {
        var flow = Installed.Flow();
        var start = flow.Start();
        Assert.Equal("pending", (string)start["state"]!);
        Assert.Null(flow.Poll());
        // Before approval each Poll answers null, and after the first poll Interval holds 10
        // seconds.
        Assert.Equal(10, flow.Interval);
        Assert.Null(flow.Poll());
        // Waits just past the interval so that the next poll is not too early; the code is still
        // unapproved, so it answers null again.
        Thread.Sleep(10_500);
        Assert.Null(flow.Poll());
        // Opens the verification URL as a browser would, trusting the server only by its pin,
        // which approves the code.
        using (var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => TlsPin.Matches(cert!.RawData, Installed.Pin()) }))
            http.GetAsync((string)start["verificationUrl"]!).Result.EnsureSuccessStatusCode();
        Thread.Sleep(10_500);
        var token = flow.Poll();
        Assert.False(string.IsNullOrEmpty(token));
        Assert.NotNull(flow.TokenResult["refresh_token"]);
        // An unknown client is refused with 401 at Start.
        Assert.Equal(401, Assert.Throws<FhirException>(() => Installed.Flow("nobody").Start()).Status);
    }

    [Fact]
    public void DirectTokenRefusesWhatTheServerRefuses()
    {
        // Empty user gives 400; the t2demo client is denied a login without password with 403; a
        // wrong password gives 401.
        Assert.Equal(400, Assert.Throws<FhirException>(() => Installed.Flow().DirectToken("", "")).Status);
        Assert.Equal(403, Assert.Throws<FhirException>(() => Installed.Flow("t2demo").DirectToken("empfang", "")).Status);
        Assert.Equal(401, Assert.Throws<FhirException>(() => Installed.Flow().DirectToken("arzt", "falsch")).Status);
        var flow = Installed.Flow();
        Assert.NotNull(flow.DirectToken("arzt", "geheim")["access_token"]);
        // PasswordlessUser stays empty after a password login and takes the user's name after a
        // login without password.
        Assert.Equal("", flow.PasswordlessUser);
        flow.DirectToken("empfang", "");
        Assert.Equal("empfang", flow.PasswordlessUser);
    }

    [Fact]
    public void TheCaFileStandsInForThePin()
    {
        // With T2MED_CA_FILE set, the CA file decides trust. The login succeeds even with a pin
        // that matches nothing, and fails with 502 once another root is named.
        Environment.SetEnvironmentVariable("T2MED_CA_FILE", Installed.CaFile);
        try
        {
            Installed.With("fingerprint.store", Installed.Store(new string('a', 64)), () => Assert.NotNull(Installed.Flow().DirectToken("empfang", "")["access_token"]));
            Environment.SetEnvironmentVariable("T2MED_CA_FILE", Directory.GetFiles("/etc/ssl/certs", "*.pem").First());
            Assert.Equal(502, Assert.Throws<FhirException>(() => Installed.Flow().DirectToken("empfang", "")).Status);
        }
        finally { Environment.SetEnvironmentVariable("T2MED_CA_FILE", null); }
    }
}

public sealed class OAuthSessionTests
{
    [Fact]
    public void ReusesTheTokenUntilDueThenRenewsAndRestoresFromTheStore()
    {
        // The session's clock is the value of now in seconds; the token is expected to be reused
        // at 269 and renewed at 271.
        var now = 0.0;
        var flow = Installed.Flow();
        // A new store file each run, so Persist and Restore write to no existing file.
        var session = new OAuthSession(flow, flow.DirectToken("empfang", ""), "device", new CredentialStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dpapi")), () => now);
        var first = session.GetToken();
        now = 269;
        Assert.Equal(first, session.GetToken());
        now = 271;
        var renewed = session.GetToken();
        Assert.NotEqual(first, renewed);
        Assert.True(session.Persist());
        // The client below gets the token "unused", yet reads the patient, so it takes its token
        // from the restored session.
        var restored = OAuthSession.Restore(session.Store)!;
        Assert.Equal("Muster", (string)new FhirClient(T2medInstall.Url(), Installed.ApiKey, "unused", tokens: restored).Get("1001")["lastName"]!);
        // The refresh token that the session held was rotated by the restore.
        Assert.Equal(401, Assert.Throws<FhirException>(() => session.GetToken(force: true)).Status);
        // A store file that does not exist restores to null.
        Assert.Null(OAuthSession.Restore(new CredentialStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dpapi"))));
    }

    [Fact]
    public void FallsBackToThePasswordlessUserAfterAServerFault()
    {
        var server = Installed.Flow();
        var flow = Installed.Flow();
        // Every refresh fails with 503, yet a forced renewal still yields a new token through a
        // new login of the passwordless user. Once PasswordlessUser is cleared, the server error
        // comes through.
        flow.Transport = (path, data) => data["grant_type"] == "refresh_token" ? throw new OAuthServerException("Fehler", 503) : server.Request(path, data);
        var session = new OAuthSession(flow, flow.DirectToken("empfang", ""), "device");
        var first = session.GetToken();
        var renewed = session.GetToken(force: true);
        Assert.NotEqual(first, renewed);
        flow.PasswordlessUser = "";
        Assert.Throws<OAuthServerException>(() => session.GetToken(force: true));
    }
}

public sealed class T2medInstallTests
{
    [Fact]
    public void ReadsUrlPinAndRoleFromThisMachine()
    {
        Assert.Equal("https://127.0.0.1:16567/aps/fhir/api/r4", T2medInstall.Url());
        Assert.Equal(Installed.Pin(), T2medInstall.Pin(T2medInstall.Url()));
        // Pin reads the pin stored for the URL's host and port; another port gives null.
        Assert.Null(T2medInstall.Pin("https://127.0.0.1:16570/aps/fhir/api/r4"));
        // A stored pin in upper case comes back in lower case, and a stored pin of 64 "b"
        // characters gives null.
        Installed.With(Path.Combine("app", "fingerprint.store"), Installed.Store(Installed.Pin().ToUpperInvariant()), () => Assert.Equal(Installed.Pin(), T2medInstall.Pin(T2medInstall.Url())));
        Installed.With(Path.Combine("app", "fingerprint.store"), Installed.Store(new string('b', 64)), () => Assert.Null(T2medInstall.Pin(T2medInstall.Url())));
        // The role is server while the database opens and the URL is loopback. It is empty when
        // opening the database gives null, and workstation when the URL also names another host.
        Assert.Equal("server", T2medInstall.Role());
        try
        {
            LocalPatients.OpenOverride = () => null!;
            Assert.Equal("", T2medInstall.Role());
            T2medInstall.UrlOverride = () => "https://praxis-server.example/aps/fhir/api/r4";
            Assert.Equal("workstation", T2medInstall.Role());
        }
        finally
        {
            LocalPatients.OpenOverride = null;
            T2medInstall.UrlOverride = null;
        }
    }
}
