/*
 * Compares the visible game catalog and recent news with the remembered state to decide which
 * notices to raise, returning a new state instead of changing the one passed in. A null collection
 * in the state marks a first run, when items are recorded as a baseline without producing notices.
 * Games are tracked by id with a released flag. Maintenance news ids are kept in a list holding at
 * most the 200 most recent.
 */
using QuataNo.RealLauncher.Domain;

namespace QuataNo.RealLauncher.Application;

public sealed record LauncherNotice(LauncherNoticeKind Kind, string Title, string Message);

public sealed record LauncherNoticeState
{
    /// <summary>
    /// Maps a game id to whether it counted as released (any state other than COMING_SOON) when
    /// last seen.
    /// </summary>
    public Dictionary<string, bool>? KnownGames { get; init; }
    public List<string>? SeenMaintenanceNotices { get; init; }
}

public sealed record LauncherNoticeResult(LauncherNoticeState State, IReadOnlyList<LauncherNotice> Notices, bool StateChanged);

public static class LauncherNotices
{
    public const string MaintenanceCategory = "MAINTENANCE";
    private const int MaximumRememberedNotices = 200;

    // Recently published website notices; ignoring older backlog avoids surprise after a long offline period.
    private static readonly TimeSpan MaintenanceNoticeMaximumAge = TimeSpan.FromDays(3);

    public static LauncherNoticeResult Evaluate(
        LauncherNoticeState state,
        IReadOnlyList<LauncherGame> catalog,
        IReadOnlyList<LauncherNewsItem>? news,
        DateTimeOffset now)
    {
        var notices = new List<LauncherNotice>();
        var changed = false;

        var previous = state.KnownGames;
        var current = catalog.Where(game => game.CatalogVisible).ToArray();
        // When no game is visible, KnownGames is carried over unchanged.
        if (current.Length > 0)
        {
            // Ids of games that are no longer visible stay in the copied map.
            var next = new Dictionary<string, bool>(previous ?? [], StringComparer.Ordinal);
            var releasedNow = new List<LauncherGame>();
            var comingSoonNow = new List<LauncherGame>();
            foreach (var game in current)
            {
                var releasedState = game.State != "COMING_SOON";
                var known = next.TryGetValue(game.Id, out var wasReleased);
                // Examples: an unknown game goes to the list for its current state. A game stored
                // as false that is now released goes to releasedNow. A released game that goes
                // back to COMING_SOON only updates the map.
                if (previous != null && (!known || (releasedState && !wasReleased)))
                    (releasedState ? releasedNow : comingSoonNow).Add(game);
                if (!known || wasReleased != releasedState)
                {
                    next[game.Id] = releasedState;
                    changed = true;
                }
            }

            // Names gives one title alone, or for three games the first title followed by the
            // remaining count, 2.
            if (releasedNow.Count > 0)
                notices.Add(new(LauncherNoticeKind.NewGame, "새로운 게임 출시", Names(releasedNow) + ": 지금 런처에서 확인해 보세요."));
            if (comingSoonNow.Count > 0)
                notices.Add(new(LauncherNoticeKind.NewGame, "새로운 게임 공개", Names(comingSoonNow) + ": 출시 예정입니다."));
            previous = next;
        }

        var seen = state.SeenMaintenanceNotices;
        if (news is not null)
        {
            var maintenance = news.Where(item => string.Equals(item.Category, MaintenanceCategory, StringComparison.Ordinal)).ToArray();
            var known = new List<string>(seen ?? []);
            foreach (var item in maintenance)
            {
                if (known.Contains(item.Id)) continue;
                known.Add(item.Id);
                changed = true;
                // Items with an unparseable date, or published more than 3 days before now, are
                // still marked seen but raise no notice.
                if (seen != null && DateTimeOffset.TryParse(item.PublishedAt, out var publishedAt) && now - publishedAt <= MaintenanceNoticeMaximumAge)
                    notices.Add(new(LauncherNoticeKind.Maintenance, "점검 안내", item.Title));
            }
            // On a first run, changed is set so that even an empty list is saved and the next run
            // is not a first run.
            if (seen == null) changed = true;
            // With 205 ids, the first 5 are skipped, keeping the newest 200 in insertion order.
            seen = known.Count > MaximumRememberedNotices ? [.. known.Skip(known.Count - MaximumRememberedNotices)] : known;
        }

        return new(new() { KnownGames = previous, SeenMaintenanceNotices = seen }, notices, changed);
    }

    private static string Names(IReadOnlyList<LauncherGame> games) =>
        games.Count == 1 ? games[0].Title : $"{games[0].Title} 외 {games.Count - 1}개";
}
