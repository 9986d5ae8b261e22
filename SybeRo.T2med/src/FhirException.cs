namespace SybeRo.T2med;

/// <summary>
/// A failure of the library with the HTTP status that callers answer with, e.g. 404 for an
/// unknown patient or 403 for a refused write.
/// </summary>
public class FhirException(string message, int status) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>
/// A fault of the OAuth server itself, as opposed to a refusal of the request.
/// </summary>
public sealed class OAuthServerException(string message, int status) : FhirException(message, status);
