/*
 * Immutable description of one launcher game entry: display text, version, state, and access,
 * library and update flags.
 */
namespace QuataNo.RealLauncher.Domain;

/// <summary>
/// Only the first ten values are required; by default a game is public, downloadable, playable,
/// catalog-visible and idle.
/// </summary>
public sealed record LauncherGame(
    string Id,
    string Title,
    string Subtitle,
    string Description,
    string Category,
    string ChannelLabel,
    string Version,
    string State,
    string ActionLabel,
    string Accent,
    string? HeroImage = null,
    bool DirectManaged = false,
    string? ArtifactId = null,
    bool CanDownload = true,
    bool CanPlay = true,
    string AccessSource = "PUBLIC",
    bool InLibrary = false,
    bool CatalogVisible = true,
    bool UpdateAvailable = false,
    bool UpdateRequired = false,
    string? LatestVersion = null,
    bool IsRunning = false,
    bool IsStopping = false);
