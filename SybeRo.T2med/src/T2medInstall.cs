using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SybeRo.T2med;

/// <summary>What this machine provides for a T2med install. The answers come from the machine itself: the local
/// patient source exists only where the server runs (<see cref="LocalPatients"/>), the FHIR service URL comes from the
/// application configuration, and the certificate pin comes from the fingerprint store or the server's keystore.</summary>
public static class T2medInstall {
    /// <summary>Replaces the URL lookup in tests.</summary>
    public static Func<string>? UrlOverride;

    /// <summary>The operating role of this machine.</summary>
    public static string Role()
    {
        // The override replaces the local patient source probe entirely in tests; any non-null
        // source makes this the server, before the URL is consulted.
        if ((LocalPatients.OpenOverride is null ? LocalPatients.TryOpen() : LocalPatients.OpenOverride()) is not null)
            return "server";

        // Not the server: a workstation iff the configured service endpoint is a remote address.
        return Uri.TryCreate(Url(), UriKind.Absolute, out var url)
            && !string.IsNullOrEmpty(url.Host) && !IsLoopback(url.Host)
            ? "workstation"
            : "";
    }

    /// <summary>The FHIR service URL this installation serves: the .../aps/fhir/api/r4 address on the https server
    /// address the desktop application's configuration holds, or empty when none is configured.</summary>
    public static string Url()
    {
        if (UrlOverride != null)
            return UrlOverride();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "T2med", "appconfig.json")));
            // Only https without user info is accepted; path, query and credentials of the
            // configured address are dropped and the fixed FHIR path is appended.
            if (Uri.TryCreate(doc.RootElement.GetProperty("serverUrl").GetString(), UriKind.Absolute, out var url)
                && url.Scheme == "https" && !string.IsNullOrEmpty(url.Host) && string.IsNullOrEmpty(url.UserInfo))
                return "https://" + url.Host + (url.IsDefaultPort ? "" : ":" + url.Port) + "/aps/fhir/api/r4";
        }
        catch (Exception e) when (e is IOException or KeyNotFoundException or JsonException or InvalidOperationException)
        {
            // Nothing configured here: this machine is no T2med client.
        }
        return "";
    }

    /// <summary>The TLS certificate (SHA-256 fingerprint, hex, no separators) the desktop application pinned for this
    /// exact endpoint, or null. The fingerprint store keys its entries by host and port. When the store holds no entry
    /// for the endpoint, the pin is taken from the server installation's keystore for the endpoint's port, but only
    /// for a loopback or local address; otherwise null, so a wrong pin denies instead of receiving somebody else's
    /// certificate.</summary>
    public static string? Pin(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var url))
            return null;
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "T2med");
        // A set, so the same fingerprint found in both store files counts once and is not mistaken
        // for a conflict.
        var stored = new HashSet<string>();
        foreach (var path in new[] { Path.Combine(appData, "fingerprint.store"), Path.Combine(appData, "app", "fingerprint.store") })
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var store in doc.RootElement.GetProperty("certStoreMap").EnumerateObject())
                {
                    // The key is a JSON string holding a JSON object with the host and port.
                    using var key = JsonDocument.Parse(store.Name);
                    var host = key.RootElement.GetProperty("host").GetString();
                    var port = key.RootElement.GetProperty("port").GetInt32();
                    if (host != url.Host || port != (url.IsDefaultPort ? 443 : url.Port))
                        continue;
                    // Colons are stripped and case is folded so "AB:CD:..." and "abcd..." compare
                    // equal; the result must be 64 hex digits, the length of a SHA-256 hex string.
                    var pin = store.Value.GetString()?.Replace(":", "").ToLowerInvariant() ?? "";
                    if (pin.Length == 64 && pin.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9'))
                        stored.Add(pin);
                }
            }
            catch (Exception e) when (e is IOException or KeyNotFoundException or JsonException or FormatException or InvalidOperationException)
            {
                // Unreadable: it decides for no host.
            }
        }
        // Any stored entry for the endpoint wins over the keystore, even for a local address.
        if (stored.Count == 1)
            return stored.First();
        if (stored.Count > 0)
            return null; // Two certificates pinned for the same endpoint is a store that cannot be trusted.
        // Checked before reading the keystore: a remote host must never be pinned to this
        // machine's own certificate.
        if (!IsLoopback(url.Host) && !IsLocalAddress(url.Host))
            return null;
        // Only these two ports have a server keystore here; any other port yields no pin rather
        // than a guess from an unrelated keystore.
        var keystore = (url.IsDefaultPort ? 443 : url.Port) switch { 16567 => "t2med.keystore", 16596 => "t2med-auth.keystore", _ => null };
        if (keystore == null)
            return null;
        try
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "T2med", "data");
            // First throws InvalidOperationException when no "storepass=" line exists; that is
            // caught below and yields null. Splitting at the first '=' keeps any '=' inside the
            // password.
            var storepass = File.ReadAllLines(Path.Combine(data, keystore + ".secrets")).Select(line => line.Split('=', 2))
                .First(p => p.Length == 2 && p[0].Trim() == "storepass")[1].Trim();
            // The keys are not persisted; the pin is the fingerprint of the server's certificate.
            var collection = new X509Certificate2Collection();
            // EphemeralKeySet keeps the imported private keys off disk; only the public
            // certificate bytes are hashed.
            collection.Import(Path.Combine(data, keystore), storepass, X509KeyStorageFlags.EphemeralKeySet);
            var cert = ServerCertificate(collection, url.Host);
            // Lower-case hex with no separators, the same form as the normalized store entries,
            // e.g. 64 characters for 32 hash bytes.
            return cert == null ? null : Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();
        }
        catch (Exception e) when (e is IOException or CryptographicException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The certificate the keystore serves the endpoint with: a keystore with one entry decides for every host;
    /// with more, the one that names the host or, for a local address, the one named localhost.</summary>
    private static X509Certificate2? ServerCertificate(X509Certificate2Collection collection, string host)
    {
        var certs = new List<X509Certificate2>();
        foreach (var cert in collection)
            certs.Add(cert);
        // A single-entry keystore is used whatever its common name, since no other certificate
        // could be served.
        if (certs.Count == 1)
            return certs[0];
        foreach (var cert in certs)
            if (string.Equals(CommonName(cert), host, StringComparison.OrdinalIgnoreCase))
                return cert;
        if (IsLoopback(host) || IsLocalAddress(host))
            foreach (var cert in certs)
                if (string.Equals(CommonName(cert), "localhost", StringComparison.OrdinalIgnoreCase))
                    return cert;
        // A JWK certificate is not a TLS certificate; what is left is ambiguous unless one certificate remains.
        var tls = new List<X509Certificate2>();
        // Certificates whose common name contains "jwk" are excluded; two or more remaining
        // certificates give null rather than an arbitrary choice.
        foreach (var cert in certs)
            if (CommonName(cert).IndexOf("jwk", StringComparison.OrdinalIgnoreCase) < 0)
                tls.Add(cert);
        return tls.Count == 1 ? tls[0] : null;
    }

    private static bool IsLoopback(string host) => host is "localhost" or "127.0.0.1" or "::1"
        || System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip);

    /// <summary>The host is one of this machine's own network addresses: the server can be configured under its
    /// address rather than localhost.</summary>
    private static bool IsLocalAddress(string host)
    {
        // Loopback is excluded here because callers test it separately; host names are not
        // resolved, so only literal IP addresses can be local.
        if (!System.Net.IPAddress.TryParse(host, out var address) || System.Net.IPAddress.IsLoopback(address))
            return false;
        try
        {
            // Only interfaces that are up count, so an address on a disconnected adapter is not
            // treated as this machine's.
            foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                if (network.OperationalStatus == OperationalStatus.Up)
                    foreach (var unicast in network.GetIPProperties().UnicastAddresses)
                        if (unicast.Address.Equals(address))
                            return true;
        }
        catch (NetworkInformationException)
        {
            // The network's address configuration is not readable: no address is local from it.
        }
        return false;
    }

    /// <summary>The common name of the subject distinguished name, or empty when it has none.</summary>
    private static string CommonName(X509Certificate2 cert)
    {
        // A naive comma split: a common name containing an escaped comma would be cut at that
        // comma.
        foreach (var part in (cert.Subject ?? "").Split(','))
            if (part.Trim() is var trimmed && trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        return "";
    }
}
