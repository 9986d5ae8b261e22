using System.Security.Cryptography;
using System.Text.Json;

namespace SybeRo.T2med;

/// <summary>
/// What CredentialStore throws when the saved login cannot be written or read.
/// </summary>
public sealed class StoreException(string message, Exception inner) : Exception(message, inner);

/// <summary>
/// Keeps the saved OAuth login in one file, encrypted with DPAPI for the current user.
/// </summary>
public sealed class CredentialStore
{
    private readonly string _path;

    public CredentialStore(string? path = null) => _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "pvsConnectoR", "t2med", "oauth-login.dpapi");

    public void Save(Dictionary<string, string> fields)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the file and moved over it, so a failed write keeps the earlier login.
            var target = _path + ".tmp";
            File.WriteAllBytes(target, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(fields), null, DataProtectionScope.CurrentUser));
            File.Move(target, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new StoreException("Die Anmeldung konnte nicht gespeichert werden.", e);
        }
    }

    /// <summary>
    /// Null while nothing is stored.
    /// </summary>
    public Dictionary<string, string>? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            throw new StoreException("Die gespeicherte Anmeldung konnte nicht gelesen werden.", e);
        }
    }
}
