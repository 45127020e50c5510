using System.Net;

namespace QuataNo.RealLauncher.Infrastructure.Services;

/// <summary>
/// A failed service call: the service's error code and message, its request id when it sent one,
/// and the HTTP status when a reply arrived.
/// </summary>
public sealed class QuataNoApiException : Exception
{
    public QuataNoApiException(string code, string message, string? requestId, HttpStatusCode? statusCode, Exception? innerException)
        : base(message, innerException)
    {
        Code = code;
        RequestId = requestId;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public string? RequestId { get; }
    public HttpStatusCode? StatusCode { get; }
}
