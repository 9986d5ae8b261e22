/*
 * Gives the tests what they need to reach the installed practice server. It computes the server's
 * certificate pin from the CA file, gets tokens through DeviceFlow and OAuthSession, and builds
 * FhirClients on them. It can also swap one installation file for the length of a single action.
 */
using System.Security.Cryptography;
using SybeRo.T2med;

/// <summary>The practice system's server stand-in (stubs/PracticeServer) and the installation files it wrote.</summary>
internal static class Installed
{
    public const string ApiKey = "stand-in-api-key";
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "T2med");
    /// <summary>
    /// PRACTICE_CA_FILE overrides the default path of the server's PEM file.
    /// </summary>
    public static readonly string CaFile = Environment.GetEnvironmentVariable("PRACTICE_CA_FILE") ?? "/var/tmp/t2med-stubs/practice-server.pem";

    /// <summary>The SHA-256 pin of the server's certificate, as T2medInstall.Pin gives it.</summary>
    public static string Pin()
    {
        var pem = File.ReadAllText(CaFile);
        // Takes the base64 text between the first line and the first END marker; FromBase64String
        // skips the line breaks in it, so the hash covers the DER bytes of the first certificate.
        var body = pem.Substring(pem.IndexOf('\n') + 1, pem.IndexOf("-----END", StringComparison.Ordinal) - pem.IndexOf('\n') - 1);
        using var sha = SHA256.Create();
        // The result is 64 lowercase hex characters with no dashes.
        return BitConverter.ToString(sha.ComputeHash(Convert.FromBase64String(body))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The client secret is the client id with "-secret" appended, and every flow uses the same API
    /// key.
    /// </summary>
    public static DeviceFlow Flow(string client = "sybero") => new(new Dictionary<string, string> { ["clientId"] = client, ["clientSecret"] = client + "-secret", ["apiKey"] = ApiKey });

    public static OAuthSession Session()
    {
        var flow = Flow();
        // Gets a token with the client credentials grant for the FHIR scope and keeps it in a
        // session under that grant name.
        return new OAuthSession(flow, flow.Request("/oauth2/token", new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["scope"] = "t2med/aps/fhir" }), "client_credentials");
    }

    public static FhirClient Client(string contextId = "")
    {
        var session = Session();
        return new FhirClient(T2medInstall.Url(), ApiKey, session.GetToken(), contextId, tokens: session);
    }

    /// <summary>Runs the action with a file of the installation replaced, and puts the file back.</summary>
    public static void With(string name, string content, Action action)
    {
        var path = Path.Combine(Folder, name);
        // Null marks a file that did not exist, so the finally block deletes it instead of writing
        // old content back.
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        try { action(); }
        finally
        {
            if (before == null) File.Delete(path);
            else File.WriteAllText(path, before);
        }
    }

    /// <summary>
    /// Builds a fingerprint store: a map whose one key is the host and port as an escaped JSON
    /// string and whose value is the pin.
    /// </summary>
    public static string Store(string pin) => "{\"certStoreMap\":{\"{\\\"host\\\":\\\"127.0.0.1\\\",\\\"port\\\":16567}\":\"" + pin + "\"}}";
}
