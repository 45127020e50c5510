/*
 * Maps JSON bodies from a platform API: a launch session with a launch code and its lifetime in
 * seconds, or an error envelope holding code, message and an optional request id.
 */
using System.Text.Json.Serialization;

namespace QuataNo.RealLauncher.Infrastructure.Platform;

public sealed record LaunchSessionResponse(
    [property: JsonPropertyName("launchCode")] string LaunchCode,
    [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds);

internal sealed record ApiErrorEnvelope(
    [property: JsonPropertyName("error")] ApiErrorBody Error,
    [property: JsonPropertyName("requestId")] string? RequestId);

internal sealed record ApiErrorBody(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("message")] string? Message);
