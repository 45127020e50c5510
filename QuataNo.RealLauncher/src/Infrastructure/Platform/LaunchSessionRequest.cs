/*
 * Serializable request body that identifies a launcher instance and its device key thumbprint for
 * a launch session.
 */
using System.Text.Json.Serialization;

namespace QuataNo.RealLauncher.Infrastructure.Platform;

/// <summary>
/// Null ProcessId or ExecutableHash is left out of the JSON, so a request built with only the two
/// required values writes just those two properties.
/// </summary>
public sealed record LaunchSessionRequest(
    [property: JsonPropertyName("launcherInstanceId")] Guid LauncherInstanceId,
    [property: JsonPropertyName("deviceKeyThumbprint")] string DeviceKeyThumbprint,
    [property: JsonPropertyName("processId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ProcessId = null,
    [property: JsonPropertyName("executableHash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExecutableHash = null);
