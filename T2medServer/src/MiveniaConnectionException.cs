/*
 * Holds an HTTP status and quotes up to 300 body characters in its message.
 */
using System.Net;

namespace T2medServer;

internal sealed class MiveniaConnectionException(HttpStatusCode status, string body)
    : InvalidOperationException($"Mivenia meldet Status {(int)status}: {body[..Math.Min(body.Length, 300)]}") {
    public HttpStatusCode Status { get; } = status;
}
