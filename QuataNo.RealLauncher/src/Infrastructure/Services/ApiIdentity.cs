/*
 * Records that System.Text.Json maps from API JSON: an identity with provider, email and optional
 * connection time, and an error envelope with a code, message and request id.
 */
namespace QuataNo.RealLauncher.Infrastructure.Services;

using System.Text.Json.Serialization;

internal sealed record ApiIdentity(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("connectedAt")] DateTimeOffset? ConnectedAt);

/// <summary>
/// Expects JSON shaped like {"error":{"code":...,"message":...},"requestId":...}.
/// </summary>
internal sealed record ApiErrorEnvelope(
    [property: JsonPropertyName("error")] ApiErrorBody Error,
    [property: JsonPropertyName("requestId")] string RequestId);

internal sealed record ApiErrorBody(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);
