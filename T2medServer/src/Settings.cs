/*
 * Holds the persisted server settings as an immutable record. They are stored as JSON, encrypted
 * with the machine-wide DPAPI key, in the common application data folder. Changes are made with
 * `with` copies, which take effect only once saved. Save writes a temp file with a restricted ACL
 * and then moves it over the old one; Load returns null when no file exists yet. Static helpers
 * supply random keys, SHA-256 hashes, the history scope and a read-only database connection.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Npgsql;
using SybeRo.T2med;

namespace T2medServer;

internal sealed record CloudDevice(string ClientId, string LocationId, string DeviceId, string DeviceKey);

internal sealed record ServerConfiguration(
    string? Database,
    CloudDevice? Device,
    string? PairingCode = null,
    string? PairingKey = null,
    bool SyncPaused = false,
    string? HistoryGeneration = null)
{
    public const string ServiceName = "MiveniaT2med";
    public static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Mivenia T2med Server");
    private static readonly string ConfigPath = Path.Combine(DirectoryPath, "settings.dpapi");
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static ServerConfiguration? Load()
    {
        if (!File.Exists(ConfigPath)) return null;
        var bytes = Unprotect(File.ReadAllBytes(ConfigPath));
        // Decryption failures throw to the caller. A file holding JSON null also deserializes to
        // null.
        return JsonSerializer.Deserialize<ServerConfiguration>(bytes, Json);
    }

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        var target = ConfigPath + ".tmp";
        // Only the service account and administrators may open the file, since any account on this
        // computer could decrypt it with the LocalMachine key.
        var security = new FileSecurity();
        // Removes inherited rules and discards them rather than copying them, so only the two
        // rules below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var account in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(account, null), FileSystemRights.FullControl, AccessControlType.Allow));
        // The ACL is applied as the file is created, and Create truncates any leftover temp file.
        using (var stream = new FileStream(target, FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security))
        {
            stream.Write(Protect(JsonSerializer.SerializeToUtf8Bytes(this, Json)));
            // Flushing to disk before the rename means the move never replaces the old file with
            // content not yet written.
            stream.Flush(true);
        }
        // The temp file is complete before the move, so readers see either the old settings or the
        // new ones, never a partly written file.
        File.Move(target, ConfigPath, overwrite: true);
    }

    public static byte[] Protect(byte[] bytes)
        => ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);

    public static byte[] Unprotect(byte[] bytes)
        => ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters, and NewKey(16) gives 32.
    /// </summary>
    public static string NewKey(int bytes = 32)
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>
    /// Gives 64 lowercase hex characters of SHA-256 over the UTF-8 text.
    /// </summary>
    public static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Clears the pairing, pauses sync and sets a new generation, so the next scope differs and
    /// legacy migration is off.
    /// </summary>
    public ServerConfiguration DetachForSiteChange()
        => this with { Device = null, SyncPaused = true, HistoryGeneration = NewKey(16) };

    public string? GetHistoryScope()
    {
        if (Device == null || Database == null) return null;
        var builder = new NpgsqlConnectionStringBuilder(Database);
        // The host is not part of the key, but the port and database name are. Npgsql uses port
        // 5432 when the port is unset, so "c:l::db" style gaps do not occur for it.
        var key = $"{Device.ClientId}:{Device.LocationId}:{builder.Port}:{builder.Database}";
        return Hash(HistoryGeneration == null ? key : key + ":" + HistoryGeneration);
    }

    public static LocalPatients OpenDatabase(string database)
    {
        // The stored host is overridden with loopback. Connections time out after 4 s and commands
        // after 10 s, and every transaction defaults to read-only.
        var builder = new NpgsqlConnectionStringBuilder(database) { Host = "127.0.0.1", Timeout = 4, CommandTimeout = 10, Options = "-c default_transaction_read_only=on" };
        return new LocalPatients(builder.ConnectionString);
    }
}
