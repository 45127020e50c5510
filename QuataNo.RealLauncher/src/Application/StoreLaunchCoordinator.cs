/*
 * Runs a game launch that starts from a store (Steam or Epic). It loads the game's catalog entry,
 * checks that the store channel is enabled, finds the install folder and executable, and trades
 * the store's proof for session credentials. It then either starts the game or waits in a pending
 * link state until CompleteLinkAsync runs after the user signs in. ActivateAsync and
 * CompleteLinkAsync share one semaphore, and a generation counter lets Dismiss or a newer
 * activation make in-flight work stale. Every grant token is revoked: when the game session ends,
 * when the launch fails, or when its result is stale.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using QuataNo.RealLauncher.Infrastructure.Platform;

namespace QuataNo.RealLauncher.Application;

public sealed class StoreLaunchCoordinator
{
    private readonly QuataNoPlatformClient _platform;
    private readonly AuthSessionService _accounts;
    private readonly GameInstallationService _installations;
    /// <summary>
    /// Both guarded operations wait with a zero timeout, so a second call while one is running is
    /// dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    private CancellationTokenSource? _cancellation;
    private StoreLaunchState _state = new("IDLE", null, null, null, null);
    /// <summary>
    /// Non-null only while a store account waits to be linked; new activations are ignored during
    /// that time.
    /// </summary>
    private PendingLink? _pending;
    /// <summary>
    /// Bumped by each activation and each Dismiss; async work captures it and drops its results
    /// once it no longer matches.
    /// </summary>
    private int _generation;

    public StoreLaunchCoordinator(
        QuataNoPlatformClient platform,
        AuthSessionService accounts,
        GameInstallationService installations)
    {
        _platform = platform;
        _accounts = accounts;
        _installations = installations;
    }

    /// <summary>
    /// While a link is pending, the account name is read live, so the state follows sign-in changes
    /// without being stored.
    /// </summary>
    public StoreLaunchState State => _state.Stage == "LINK_REQUIRED"
        ? _state with { AccountName = _accounts.Account?.DisplayName }
        : _state;

    public async Task ActivateAsync(StoreLaunchArguments arguments)
    {
        if (!await _operation.WaitAsync(0)) return;
        // The semaphore was already taken here, so it must be released before the early return.
        if (_pending is not null)
        {
            _operation.Release();
            return;
        }

        var sequence = ++_generation;
        _cancellation?.Dispose();
        // Replaces the previous activation's source and limits this whole activation to 75
        // seconds; Dismiss cancels this token.
        _cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(75));
        var cancellationToken = _cancellation.Token;
        try
        {
            _state = new StoreLaunchState("AUTHENTICATING", arguments.GameKey, arguments.Distribution,
                "스토어 계정을 확인하고 있습니다.", null);
            var game = await _platform.GetGameAsync(arguments.GameKey, null, cancellationToken);
            // The distribution is lowercased to find the channel, so "STEAM" looks up "steam"; a
            // missing game, a disabled service, or a missing or disabled channel throws, and the
            // catch turns that into FAILED.
            if (game is null || !game.ServiceEnabled ||
                !game.Channels.TryGetValue(arguments.Distribution.ToLowerInvariant(), out var channel) || !channel.Enabled)
                throw new InvalidOperationException("이 게임의 스토어 배포 설정이 준비되지 않았습니다.");
            _state = _state with { GameTitle = game.Title };
            // A fresh 32-byte random value, written as 64 lowercase hex characters, used for the
            // exchange and kept for link completion.
            var device = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

            string executable;
            string installDirectory;
            StoreSessionResponse credentials;
            // Only the exact value "STEAM" takes this branch; any other distribution is handled as
            // Epic.
            if (arguments.Distribution == "STEAM")
            {
                // The proof is disposed when this branch ends, after the exchange; a channel with
                // no product id passes an empty string.
                await using var steam = await SteamLaunchProof.CreateAsync(channel.ExternalProductId ?? "", cancellationToken);
                installDirectory = steam.InstallPath;
                executable = StoreInstallation.ResolveExecutable(installDirectory, StoreInstallation.Config(channel, "executableRelativePath"));
                credentials = await _platform.ExchangeStoreAsync(game.GameKey, "STEAM", steam.Ticket, device, cancellationToken);
            }
            else
            {
                installDirectory = StoreInstallation.ResolveEpic(channel, arguments.EpicArtifactId, arguments.EpicInstallDirectory);
                executable = StoreInstallation.ResolveExecutable(installDirectory, StoreInstallation.Config(channel, "executableRelativePath"));
                credentials = await _platform.ExchangeStoreAsync(game.GameKey, "EPIC", arguments.EpicExchangeCode, device, cancellationToken);
            }
            // A newer activation or a Dismiss happened during the awaits, so the grant is revoked
            // and the state is left to the newer owner.
            if (sequence != _generation)
            {
                if (credentials.GrantToken is not null) await ReleaseAsync(credentials.GrantToken);
                return;
            }
            // A LINK_REQUIRED response with no challenge is not parked; it goes on to LaunchAsync,
            // which requires a grant token.
            if (credentials.Status == "LINK_REQUIRED" && !string.IsNullOrEmpty(credentials.ChallengeToken))
            {
                // The expiry is counted from now, so an ExpiresInSeconds of 300 gives five
                // minutes; the semaphore is released in finally while the pending link stays set.
                _pending = new PendingLink(game, arguments.Distribution, executable, device,
                    credentials.ChallengeToken, DateTimeOffset.UtcNow.AddSeconds(credentials.ExpiresInSeconds), installDirectory, arguments.GameArguments);
                _state = new StoreLaunchState("LINK_REQUIRED", game.Title, arguments.Distribution,
                    "QuataNo 계정으로 로그인한 뒤 스토어 계정을 연결해 주세요.", null);
                return;
            }
            await LaunchAsync(game, arguments.Distribution, executable, installDirectory, arguments.GameArguments, credentials, sequence, cancellationToken);
        }
        catch (Exception exception)
        {
            // A stale run's failure is discarded so it cannot overwrite a newer state.
            if (sequence == _generation)
                _state = _state with { Stage = "FAILED", Message = UserMessage(exception) };
        }
        finally
        {
            _operation.Release();
        }
    }

    public async Task<StoreLaunchState> CompleteLinkAsync()
    {
        if (!await _operation.WaitAsync(0)) return State;
        var sequence = _generation;
        // A separate 60-second limit, independent of the activation's token, which may already
        // have expired.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            var pending = _pending ?? throw new InvalidOperationException("연결할 스토어 인증이 없습니다.");
            if (pending.ExpiresAt <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException("연결 인증이 만료되었습니다. 스토어에서 다시 실행해 주세요.");
            if (_accounts.Account is null)
                throw new InvalidOperationException("QuataNo 계정으로 먼저 로그인해 주세요.");
            _state = _state with { Stage = "LINKING", Message = "선택한 QuataNo 계정에 연결하고 있습니다." };
            // The signed-in account's access token is passed with the challenge and device id
            // saved at activation.
            var credentials = await _accounts.ExecuteAuthenticatedAsync((accessToken, token) =>
                _platform.CompleteStoreLinkAsync(accessToken, pending.Game.GameKey, pending.Challenge, pending.Device, token), timeout.Token);
            // Cleared before launching, so a later launch failure does not leave the link pending.
            _pending = null;
            if (sequence != _generation)
            {
                if (credentials.GrantToken is not null) await ReleaseAsync(credentials.GrantToken);
                return State;
            }
            await LaunchAsync(pending.Game, pending.Distribution, pending.Executable, pending.InstallRoot, pending.Arguments, credentials, sequence, timeout.Token);
        }
        catch (Exception exception)
        {
            if (sequence == _generation)
            {
                // Also clearing the pending link on failure lets the next store activation be
                // accepted.
                _pending = null;
                _state = _state with { Stage = "FAILED", Message = UserMessage(exception) };
            }
        }
        finally
        {
            _operation.Release();
        }
        return State;
    }

    public StoreLaunchState Dismiss()
    {
        // Dismiss is refused while linking or starting and just returns the current state.
        if (_state.Stage is "LINKING" or "STARTING") return State;
        _generation++;
        _cancellation?.Cancel();
        _pending = null;
        _state = new StoreLaunchState("IDLE", null, null, null, null);
        return State;
    }

    private async Task LaunchAsync(
        GameCatalogEntry game,
        string distribution,
        string executable,
        string installRoot,
        string[] arguments,
        StoreSessionResponse credentials,
        int sequence,
        CancellationToken cancellationToken)
    {
        // Thrown before the try block, so there is no grant token to revoke.
        if (string.IsNullOrEmpty(credentials.GrantToken))
            throw new InvalidOperationException("스토어 게임 세션을 발급받지 못했습니다.");
        // Once the session starts, the grant is owned by ReleaseWhenFinishedAsync; until then, the
        // finally block revokes it.
        var transferred = false;
        try
        {
            // A stale call returns here, and finally still revokes the grant.
            if (sequence != _generation) return;
            _state = new StoreLaunchState("STARTING", game.Title, distribution, "게임을 실행하고 있습니다.", null);
            var session = await _installations.LaunchStoreAsync(game.GameKey, executable,
                new StoreLaunchAuthorization(game.GameKey, distribution, credentials.GrantToken, game, installRoot, arguments), cancellationToken);
            transferred = true;
            // Not awaited on purpose: it revokes the grant when the game exits and swallows its
            // own errors.
            _ = ReleaseWhenFinishedAsync(session, credentials.GrantToken);
            if (sequence == _generation) _state = _state with { Stage = "RUNNING", Message = "게임을 실행했습니다." };
        }
        finally
        {
            if (!transferred) await ReleaseAsync(credentials.GrantToken);
        }
    }

    private async Task ReleaseWhenFinishedAsync(GameLaunchSession session, string grant)
    {
        // A faulted or cancelled session still leads to revocation.
        try { await session.Completion; }
        catch { }
        finally { await ReleaseAsync(grant); }
    }

    private async Task ReleaseAsync(string token)
    {
        // Revocation is capped at 5 seconds and its errors are ignored, so cleanup never throws
        // into callers.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await _platform.RevokeStoreSessionAsync(token, timeout.Token); }
        catch { }
    }

    /// <summary>
    /// Cancellations, including the 75- and 60-second timeouts and a Dismiss cancel, and HTTP
    /// failures get fixed texts; other exceptions, such as the InvalidOperationExceptions above,
    /// show their own message.
    /// </summary>
    private static string UserMessage(Exception exception) => exception switch
    {
        OperationCanceledException => "인증 시간이 초과되었습니다. 스토어에서 다시 실행해 주세요.",
        HttpRequestException => "QuataNo 서비스에 연결하지 못했습니다.",
        _ => exception.Message
    };

    /// <summary>
    /// Holds everything needed to resume the launch after the account link completes.
    /// </summary>
    private sealed record PendingLink(
        GameCatalogEntry Game,
        string Distribution,
        string Executable,
        string Device,
        string Challenge,
        DateTimeOffset ExpiresAt,
        string InstallRoot,
        string[] Arguments);
}
