/*
 * Starts a catalogue game as its own process and gives that process a way to get a one-time launch
 * code. StartAsync first checks the authentication receiver executables against the update
 * settings' Authenticode rules. It then builds the process start info from policy-resolved
 * arguments and Steam environment values. It hands GameLaunchSession a callback that creates a
 * random device key, requests a launch session from the platform, and wraps the reply in a
 * LaunchEnvelope. GameLaunchPolicy reads and bounds the channel's "launch" config, and
 * ResolveArguments merges its fixed arguments with permitted user arguments.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using QuataNo.RealLauncher.Infrastructure.Platform;
using QuataNo.RealLauncher.Shared;
using QuataNo.RealLauncher.Update;
namespace QuataNo.RealLauncher.Application;

/// <summary>Launches a catalogue game as an independent process and bridges its ephemeral authentication request independently.</summary>
public sealed class GameLaunchOrchestrator
{
    private readonly LauncherOptions _options;
    private readonly AuthSessionService _sessions;
    private readonly QuataNoPlatformClient _platform;
    /// <summary>
    /// Created once per orchestrator, so every launch session request from this instance carries
    /// the same identifier.
    /// </summary>
    private readonly Guid _launcherInstanceId = Guid.NewGuid();

    public GameLaunchOrchestrator(LauncherOptions options, AuthSessionService sessions, QuataNoPlatformClient platform)
    {
        _options = options;
        _sessions = sessions;
        _platform = platform;
    }

    public Task<GameLaunchSession> StartAsync(
        string gameKey,
        string executable,
        string installRoot,
        GameLaunchPolicy policy,
        CancellationToken cancellationToken,
        StoreLaunchAuthorization? store = null,
        IReadOnlyList<string>? arguments = null)
    {
        // Cancellation is honoured only here, before any verification or process start.
        cancellationToken.ThrowIfCancellationRequested();
        UpdateSettings settings = UpdateSettings.LoadFromApplicationBaseDirectory(AppContext.BaseDirectory);
        // With no configured receivers, the game executable itself receives authentication;
        // otherwise each configured relative path is resolved under installRoot.
        string[] authenticationPaths = policy.AuthenticationExecutables.Length == 0
            ? [InstalledPath.Resolve(executable)]
            : [.. policy.AuthenticationExecutables.Select(path => InstalledPath.ResolveUnderRoot(installRoot, path))];
        foreach (string authenticationPath in authenticationPaths)
        {
            // A single untrusted path aborts the whole launch before any process is created.
            if (settings.RequireGameAuthenticode && !AuthenticodeVerifier.IsTrusted(
                authenticationPath, settings.AuthenticodePublisherThumbprints))
            {
                throw new UpdateSecurityException("게임 인증 수신 실행 파일의 서명을 신뢰할 수 없습니다.");
            }
        }

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        foreach (string argument in policy.ResolveArguments(arguments)) startInfo.ArgumentList.Add(argument);
        // Inherited Steam ids are cleared first, so a non-Steam launch does not pass on the
        // launcher's own values.
        startInfo.Environment.Remove("SteamAppId");
        startInfo.Environment.Remove("SteamGameId");
        if (store?.Distribution == "STEAM")
        {
            startInfo.Environment["SteamAppId"] = store.Game.Channels["steam"].ExternalProductId!;
            startInfo.Environment["SteamGameId"] = store.Game.Channels["steam"].ExternalProductId!;
        }
        string resolvedExecutable = InstalledPath.Resolve(executable);
        // True only when every authentication path equals the resolved game executable, compared
        // case-insensitively; the grace is then 0, otherwise BootstrapGraceSeconds (120 by
        // default).
        bool authenticationAttachesWithGame = authenticationPaths.All(path => path.Equals(
            resolvedExecutable, StringComparison.OrdinalIgnoreCase));
        int renewalGrace = authenticationAttachesWithGame ? 0 : policy.BootstrapGraceSeconds;
        GameLaunchSession session = GameLaunchSession.Start(startInfo, authenticationPaths, renewalGrace, async token =>
        {
            // 32 random bytes become 44 base64 characters with one '=' pad; trimming and swapping
            // '+' and '/' leaves a 43-character base64url key.
            string device = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var request = new LaunchSessionRequest(_launcherInstanceId, device);
            // Without a store authorization, the request runs through the user's authenticated
            // session; with one, the store token authorizes it directly.
            LaunchSessionResponse response = store is null
                ? await _sessions.ExecuteAuthenticatedAsync(
                    (access, ct) => _platform.CreateLaunchSessionAsync(access, gameKey, request, ct), token)
                : await _platform.CreateStoreLaunchSessionAsync(store.Token, request, token);
            // The version is fixed at 2, and the device key is sent in the thumbprint field.
            return new LaunchEnvelope(2, response.LaunchCode, response.ExpiresInSeconds,
                _options.ApiBaseUrl.AbsoluteUri, device);
        });
        session.AuthenticationFailed += message =>
            LauncherDiagnostics.Write("GameLaunch", $"Authentication handoff failed for {gameKey}: {message}");
        LauncherDiagnostics.Write("GameLaunch", $"Game process started (game={gameKey}, pid={session.ProcessId}). Authentication is independent.");
        // All work here is synchronous, so the session is returned as an already completed task.
        return Task.FromResult(session);
    }
}

public sealed record GameLaunchPolicy
{
    public bool AllowMultipleInstances { get; init; }
    public int BootstrapGraceSeconds { get; init; } = 120;
    public string[] AuthenticationExecutables { get; init; } = [];
    public string[] Arguments { get; init; } = [];
    public string[] AllowedUserArguments { get; init; } = [];

    public static GameLaunchPolicy FromChannel(GameChannel channel)
    {
        const int MaximumArguments = 64;
        // A missing or non-object config, or no "launch" property, leaves launch at default, whose
        // ValueKind is Undefined, so an all-default policy is returned.
        JsonElement launch = channel.Config is { ValueKind: JsonValueKind.Object } config && config.TryGetProperty("launch", out JsonElement value)
            ? value
            : default;
        if (launch.ValueKind == JsonValueKind.Undefined) return new GameLaunchPolicy();
        // Web defaults match camelCase JSON names case-insensitively; a JSON null deserializes to
        // null and throws.
        GameLaunchPolicy policy = launch.Deserialize<GameLaunchPolicy>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
                                  ?? throw new InvalidDataException("게임 실행 설정이 올바르지 않습니다.");
        // The null checks catch explicit JSON nulls that replace the empty-array defaults; the
        // grace must be 1–3600 seconds.
        if (policy.BootstrapGraceSeconds is < 1 or > 3600
            || policy.AuthenticationExecutables is null
            || policy.Arguments is null
            || policy.AllowedUserArguments is null
            || policy.AuthenticationExecutables.Length > 32
            || policy.Arguments.Length > MaximumArguments
            || policy.AllowedUserArguments.Length > MaximumArguments)
            throw new InvalidDataException("게임 실행 설정이 허용 범위를 벗어났습니다.");
        foreach (string path in policy.AuthenticationExecutables) ValidateRelativeExecutable(path);
        // Allowed-user entries are validated as full arguments, so each must itself start with
        // '-'.
        foreach (string argument in policy.Arguments.Concat(policy.AllowedUserArguments)) ValidateArgument(argument);
        return policy;
    }

    public IReadOnlyList<string> ResolveArguments(IEnumerable<string>? requested = null)
    {
        const int MaximumArguments = 64;
        const int MaximumArgumentTotalLength = 8192;
        // Fixed arguments come first, and requested ones are appended in their given order.
        var arguments = new List<string>(Arguments);
        foreach (string argument in requested ?? [])
        {
            ValidateArgument(argument);
            // The key keeps its dashes: "-lang=ko" gives "-lang", which must appear in
            // AllowedUserArguments, ignoring case.
            string key = argument.Split('=', 2)[0];
            if (!AllowedUserArguments.Contains(key, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException($"이 게임에서 허용하지 않는 실행 옵션입니다: {key}");
            arguments.Add(argument);
        }
        // The limits apply to the combined list of fixed and requested arguments, not only to the
        // requested ones.
        if (arguments.Count > MaximumArguments || arguments.Sum(a => a.Length) > MaximumArgumentTotalLength)
            throw new InvalidDataException("게임 실행 옵션이 너무 깁니다.");
        return arguments;
    }

    public static void ValidateRelativeExecutable(string path)
    {
        // Rejects rooted paths, drive colons and empty, "." or ".." segments, so "a//b.exe" and
        // "../x.exe" fail, as does any path not ending in ".exe".
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains(':')
            || path.Split('/', '\\').Any(p => p is "" or "." or "..")
            || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("인증 수신 실행 파일 경로가 올바르지 않습니다.");
    }

    private static void ValidateArgument(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument)) throw new InvalidDataException("게임 실행 옵션이 비어 있습니다.");
        // All leading dashes are stripped, so "--AUTH_x=1" gives "AUTH_x" and is rejected as
        // reserved.
        string key = argument.Split('=', 2)[0].TrimStart('-');
        // Beyond the reserved keys, an argument must start with '-', stay within 1024 characters
        // and contain no control characters.
        if (string.IsNullOrWhiteSpace(argument) || argument.Length > 1024 || argument.Any(char.IsControl)
            || !argument.StartsWith('-') || key.StartsWith("QuataNo", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("AUTH_", StringComparison.OrdinalIgnoreCase)
            || key.Equals("game", StringComparison.OrdinalIgnoreCase) || key.Equals("distribution", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("예약되었거나 올바르지 않은 게임 실행 옵션입니다.");
    }
}

/// <summary>Launch envelope handed to the game; the game client redeems the one-time launch code.</summary>
public sealed record LaunchEnvelope(
    int Version,
    string LaunchCode,
    int ExpiresInSeconds,
    string ApiBaseUrl,
    string DeviceKeyThumbprint);
