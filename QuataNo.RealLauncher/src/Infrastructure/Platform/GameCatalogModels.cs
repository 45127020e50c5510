/*
 * Immutable records map JSON catalog and download payloads through System.Text.Json, using
 * explicit camelCase property names. A catalog entry holds its channels in a dictionary keyed by
 * string. Each channel nests its own access flags and keeps its config as raw JSON. Download
 * authorization is a separate record carrying a token and a manifest URL.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataNo.RealLauncher.Infrastructure.Platform;

/// <summary>
/// If "inLibrary" is missing from the JSON, the optional parameter's default of false applies.
/// </summary>
public sealed record GameCatalogEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("gameKey")] string GameKey,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("englishTitle")] string EnglishTitle,
    [property: JsonPropertyName("serviceEnabled")] bool ServiceEnabled,
    [property: JsonPropertyName("accessMode")] string AccessMode,
    [property: JsonPropertyName("accessVersion")] long AccessVersion,
    [property: JsonPropertyName("channels")] Dictionary<string, GameChannel> Channels,
    [property: JsonPropertyName("inLibrary")] bool InLibrary = false);

/// <summary>
/// Config stays a JsonElement, so its shape is not bound here, and "requiresEntitlement" falls back
/// to false when absent.
/// </summary>
public sealed record GameChannel(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("externalProductId")] string ExternalProductId,
    [property: JsonPropertyName("artifactId")] string ArtifactId,
    [property: JsonPropertyName("releaseChannel")] string ReleaseChannel,
    [property: JsonPropertyName("access")] GameChannelAccess Access,
    [property: JsonPropertyName("config")] JsonElement Config,
    [property: JsonPropertyName("requiresEntitlement")] bool RequiresEntitlement = false);

/// <summary>
/// CanView, CanDownload and CanPlay are independent flags, so none of them implies another.
/// </summary>
public sealed record GameChannelAccess(
    [property: JsonPropertyName("canView")] bool CanView,
    [property: JsonPropertyName("canDownload")] bool CanDownload,
    [property: JsonPropertyName("canPlay")] bool CanPlay,
    [property: JsonPropertyName("source")] string Source);

public sealed record GameDownloadAuthorization(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("tokenType")] string TokenType,
    [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds,
    [property: JsonPropertyName("manifestUrl")] string ManifestUrl);
