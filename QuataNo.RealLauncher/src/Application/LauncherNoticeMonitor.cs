/*
 * Runs a background loop that, 20 seconds after Start and then every 10 minutes, fetches up to 20
 * latest news items and passes them to LauncherNotices.Evaluate together with the current catalog
 * and the remembered notice state. Each resulting notice whose kind is enabled in the user
 * settings is sent to the notify callback. The state is loaded from notices.json on the first
 * check and kept in memory. It is written back only when Evaluate reports a change. Dispose
 * cancels the token that ends the loop.
 */
using System.Net.Http;
using System.Text.Json;
using QuataNo.RealLauncher.Infrastructure.Content;
using QuataNo.RealLauncher.Infrastructure.Services;
using QuataNo.RealLauncher.Shared;

namespace QuataNo.RealLauncher.Application;

public sealed class LauncherNoticeMonitor : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading of the state file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _statePath;
    private readonly WebsiteNewsService _news;
    private readonly Func<IReadOnlyList<Domain.LauncherGame>> _catalog;
    private readonly Func<LauncherUserSettings> _settings;
    private readonly Action<string, string> _notify;
    private readonly CancellationTokenSource _stop = new();
    private LauncherNoticeState? _state;

    public LauncherNoticeMonitor(
        string storageDirectory,
        WebsiteNewsService news,
        Func<IReadOnlyList<Domain.LauncherGame>> catalog,
        Func<LauncherUserSettings> settings,
        Action<string, string> notify)
    {
        _statePath = Path.Combine(storageDirectory, "notices.json");
        _news = news;
        _catalog = catalog;
        _settings = settings;
        _notify = notify;
    }

    public void Start() => _ = Task.Run(() => RunAsync(_stop.Token));
    public void Dispose() { _stop.Cancel(); _stop.Dispose(); }

    private async Task RunAsync(CancellationToken cancellationToken) // CancellationToken used by all awaited calls
    {
        try
        {
            // Cancelling during this delay or a timer wait throws OperationCanceledException,
            // which the catch below absorbs to end the loop quietly.
            await Task.Delay(FirstCheckDelay, cancellationToken);
            using var timer = new PeriodicTimer(Interval);
            // The do-while runs the first check right after the initial delay instead of waiting a
            // full interval.
            do { await CheckAsync(cancellationToken); }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException) { }
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        // The file is read only once; after that the in-memory state is the one carried forward.
        var state = _state ??= LoadState();
        IReadOnlyList<Domain.LauncherNewsItem>? news = null;
        // A failed fetch leaves news null, and Evaluate then leaves maintenance state untouched.
        // The filter does not swallow cancellation caused by our own token, so it propagates and
        // stops the loop.
        try { news = await _news.GetLatestAsync(20, cancellationToken); }
        catch (Exception ex) when ((ex is QuataNoApiException or HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested) { }
        var result = LauncherNotices.Evaluate(state, _catalog(), news, DateTimeOffset.UtcNow);
        var settings = _settings();
        foreach (var notice in result.Notices)
        {
            // Every kind other than Maintenance is governed by the new-game release setting.
            var enabled = notice.Kind == LauncherNoticeKind.Maintenance ? settings.NotificationMaintenance : settings.NotificationNewGameRelease;
            if (enabled) _notify(notice.Title, notice.Message);
        }
        if (result.StateChanged) SaveState(result.State);
        // The in-memory state advances even when saving failed, so the same notices are not raised
        // again this session.
        _state = result.State;
    }

    private LauncherNoticeState LoadState()
    {
        try
        {
            // Files larger than 262,144 bytes are skipped without a diagnostic, and a null
            // deserialization result becomes an empty state.
            if (File.Exists(_statePath) && new FileInfo(_statePath).Length <= 262_144)
                return JsonSerializer.Deserialize<LauncherNoticeState>(File.ReadAllText(_statePath), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LauncherDiagnostics.Write("Notices", "Notice state was unreadable and was reset.");
        }
        // An empty state has null collections, which Evaluate treats as a first run: it records a
        // baseline without notifying.
        return new();
    }

    private void SaveState(LauncherNoticeState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            var temporary = _statePath + ".tmp";
            // The state is written to a .tmp file and then moved over the real file, so an
            // interrupted write cannot leave a truncated notices.json.
            File.WriteAllText(temporary, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(temporary, _statePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LauncherDiagnostics.Write("Notices", "Notice state could not be saved.");
        }
    }
}
