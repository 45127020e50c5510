namespace QuataNo.RealLauncher.Domain;

/// <summary>
/// The signed-in account as the launcher shows it; null Avatar means no picture.
/// </summary>
public sealed record AccountSummary(
    string Id,
    string Email,
    string DisplayName,
    ProfileAvatar? Avatar = null);

/// <summary>
/// Version changes whenever the picture does, so it keys cached images.
/// </summary>
public sealed record ProfileAvatar(string Version);

public sealed record AccountIdentitySummary(
    string Provider,
    string Email,
    DateTimeOffset? ConnectedAt);
