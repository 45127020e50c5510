/*
 * Tests for LauncherNotices.Evaluate, which takes the saved notice state, the current games, the
 * news and the time, and returns notices plus a new state. They also test the monitor that runs it
 * on a timer and saves the result. Game builds a minimal released game whose title is its id in
 * upper case. News builds an item in the maintenance category unless another category is given.
 */
using QuataNo.RealLauncher.Application;
using QuataNo.RealLauncher.Domain;
using QuataNo.RealLauncher.Infrastructure.Content;

namespace QuataNo.Tests;

public sealed class NoticeTests
{
    private static LauncherGame Game(string id, string state = "RELEASED") => new(id, id.ToUpperInvariant(), "", "", "", "", "1", state, "", "");
    private static LauncherNewsItem News(string id, DateTimeOffset published, string category = LauncherNotices.MaintenanceCategory) =>
        new(id, category, "점검 " + id, "", published.ToString("o"), "https://x/", false, false, null);

    [Fact]
    public void FirstRunIsABaselineThenNewReleasedGamesAndRecentMaintenanceAreAnnounced()
    {
        var now = DateTimeOffset.UtcNow;
        // The first evaluation only records a baseline: nothing is announced, but StateChanged is
        // true so the caller saves the state.
        var first = LauncherNotices.Evaluate(new LauncherNoticeState(), [Game("a"), Game("b", "COMING_SOON")], [News("n1", now)], now);
        Assert.Empty(first.Notices);
        Assert.True(first.StateChanged);

        // Game b is now RELEASED and c is a new coming-soon game, so each gets a notice. n1 was
        // already seen. n2, one day old, is announced. n3, four days old, is recorded as seen but
        // not announced. The EVENT item is ignored entirely.
        var second = LauncherNotices.Evaluate(first.State, [Game("a"), Game("b"), Game("c", "COMING_SOON")],
            [News("n1", now), News("n2", now.AddDays(-1)), News("n3", now.AddDays(-4)), News("x", now, "EVENT")], now);
        Assert.Equal(new[] { "새로운 게임 출시", "새로운 게임 공개", "점검 안내" }, second.Notices.Select(n => n.Title));
        // The release notice's message starts with the game's title, which is B because Game
        // upper-cases its id.
        Assert.Equal("B", second.Notices[0].Message.Split(':')[0]);
        Assert.Equal("점검 n2", second.Notices[2].Message);
        Assert.Equal(new[] { "n1", "n2", "n3" }, second.State.SeenMaintenanceNotices);

        // Empty games and null news change nothing and keep the known-games record as it was.
        var unchanged = LauncherNotices.Evaluate(second.State, [], null, now);
        Assert.False(unchanged.StateChanged);
        Assert.Equal(second.State.KnownGames, unchanged.State.KnownGames);
    }

    [Fact]
    public void Only200MaintenanceIdsAreKept()
    {
        var now = DateTimeOffset.UtcNow;
        // 205 maintenance items arrive at once. Only the last 200 ids in list order are kept, so
        // n0 to n4 are dropped and n5 comes first.
        var news = Enumerable.Range(0, 205).Select(i => News("n" + i, now)).ToArray();
        var result = LauncherNotices.Evaluate(new LauncherNoticeState { SeenMaintenanceNotices = [] }, [], news, now);
        Assert.Equal(200, result.State.SeenMaintenanceNotices!.Count);
        Assert.Equal("n5", result.State.SeenMaintenanceNotices[0]);
    }

    [Fact]
    public async Task MonitorChecksAfter20SecondsNotifiesWhereAllowedAndKeepsItsState()
    {
        await using var backend = await RunningBackend.StartAsync();
        var folder = Directory.CreateTempSubdirectory("notices-").FullName;
        // A state from an earlier run, so the games and news are news now.
        File.WriteAllText(Path.Combine(folder, "notices.json"), """{ "knownGames": { "a": true }, "seenMaintenanceNotices": [] }""");
        var notified = new List<string>();
        // With release notifications switched off, the release notice for b is held back, so only
        // the maintenance notice reaches the callback.
        var settings = new LauncherUserSettings { NotificationNewGameRelease = false };
        // The callback may run on a timer thread rather than the test thread, so the list is
        // locked on every add.
        using var monitor = new LauncherNoticeMonitor(folder, new WebsiteNewsService(backend.Options), () => [Game("a"), Game("b")], () => settings, (title, _) => { lock (notified) notified.Add(title); });
        monitor.Start();
        // Waiting 15 s and then 8 s more brackets the monitor's first check at 20 s: nothing has
        // arrived before it and the notice has arrived after it.
        await Task.Delay(TimeSpan.FromSeconds(15));
        Assert.Empty(notified);
        await Task.Delay(TimeSpan.FromSeconds(8));
        Assert.Equal(new[] { "점검 안내" }, notified);
        // The saved notices.json now records game b, so a later run won't announce it again.
        Assert.Contains("\"b\"", File.ReadAllText(Path.Combine(folder, "notices.json")));
    }
}
