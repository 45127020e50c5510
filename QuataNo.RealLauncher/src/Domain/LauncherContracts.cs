/*
 * Immutable positional records carrying launcher data: news items, patch notes, session start
 * state and friends with their presence, compared by value.
 */
namespace QuataNo.RealLauncher.Domain;

/// <summary>
/// PublishedAt is kept as a plain string here, unlike GamePatchNote's DateTimeOffset.
/// </summary>
public sealed record LauncherNewsItem(
    string Id,
    string Category,
    string Title,
    string Summary,
    string PublishedAt,
    string Url,
    bool Featured,
    bool Pinned,
    string? ImageUrl);

public sealed record GamePatchNote(
    string Id,
    string Slug,
    string Version,
    string Category,
    string Title,
    string Summary,
    string Content,
    string Author,
    string CoverImageUrl,
    DateTimeOffset PublishedAt,
    string? WebsiteUrl = null);

public sealed record SessionBootstrap(
    AccountSummary Account,
    bool ApiReachable);

/// <summary>
/// The trailing optional parameters default to null, so callers may leave them out.
/// </summary>
public sealed record FriendPresence(
    string Status,
    string? WorldId,
    string? ServerId,
    bool Joinable,
    string? Platform = null,
    string? GameId = null,
    string? GameKey = null);

public sealed record FriendSummary(
    string AccountId,
    string DisplayName,
    DateTimeOffset FriendsSince,
    FriendPresence Presence,
    ProfileAvatar? Avatar = null);
