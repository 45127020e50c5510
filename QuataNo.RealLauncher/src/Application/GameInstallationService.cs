/*
 * Launches games through the orchestrator and records each started session under its game key. The
 * running check and the record update each take the lock on the dictionary, but the orchestrator
 * start runs between them without the lock, because a lock cannot span an await.
 */
using QuataNo.RealLauncher.Infrastructure.Platform;

namespace QuataNo.RealLauncher.Application;

/// <summary>
/// Starts installed games through the orchestrator and keeps track of the sessions still running,
/// so a second instance is refused unless the game's policy allows it.
/// </summary>
public sealed class GameInstallationService
{
    private readonly GameLaunchOrchestrator _orchestrator;
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case are separate games. Finished
    /// sessions for a key are pruned only when that key launches again.
    /// </summary>
    private readonly Dictionary<string, List<GameLaunchSession>> _running = new(StringComparer.Ordinal);

    public GameInstallationService(GameLaunchOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public Task<GameLaunchSession> LaunchStoreAsync(string gameKey, string executable, StoreLaunchAuthorization authorization, CancellationToken cancellationToken)
    {
        // The distribution is lowercased before the channel lookup, so "Steam" and "steam" find
        // the same channel.
        var channel = authorization.Game.Channels[authorization.Distribution.ToLowerInvariant()];
        return LaunchAsync(gameKey, executable, authorization.InstallRoot, GameLaunchPolicy.FromChannel(channel), cancellationToken, authorization, authorization.Arguments);
    }

    public async Task<GameLaunchSession> LaunchAsync(
        string gameKey,
        string executable,
        string installRoot,
        GameLaunchPolicy policy,
        CancellationToken cancellationToken,
        StoreLaunchAuthorization? store = null,
        IReadOnlyList<string>? arguments = null)
    {
        lock (_running)
        {
            // A session counts as running until its Completion ends. Completion includes the
            // renewal grace after the game exits, so a relaunch inside that grace is still
            // refused.
            if (!policy.AllowMultipleInstances && _running.TryGetValue(gameKey, out var sessions) && sessions.Any(session => !session.Completion.IsCompleted))
                throw new InvalidOperationException("이 게임은 이미 실행 중입니다.");
        }
        var started = await _orchestrator.StartAsync(gameKey, executable, installRoot, policy, cancellationToken, store, arguments);
        lock (_running)
        {
            // The first launch of a key creates its list. Pruning before the add keeps the list to
            // the sessions still serving plus this one.
            if (!_running.TryGetValue(gameKey, out var sessions)) _running[gameKey] = sessions = [];
            sessions.RemoveAll(session => session.Completion.IsCompleted);
            sessions.Add(started);
        }
        return started;
    }
}
