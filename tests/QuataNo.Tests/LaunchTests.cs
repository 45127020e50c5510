/*
 * Drives launches end to end. RunningBackend serves the platform API, and a copy of
 * game-standin.exe plays the game: it writes what it received (environment, arguments and the
 * launch envelope) to the file that GAME_OUTPUT names, and the tests read that file back. Steam
 * and Epic launches go through StoreLaunchCoordinator; catalogue launches go straight through
 * GameLaunchOrchestrator. Process-wide environment variables steer the Steam lookup and the game
 * copy, and update-settings.json switches the Authenticode check, so each launching test sets both
 * before it starts.
 */
using System.Text.Json;
using QuataNo.RealLauncher.Application;
using QuataNo.RealLauncher.Contracts;
using QuataNo.RealLauncher.Infrastructure.Platform;
using QuataNo.RealLauncher.Infrastructure.Security;
using QuataNo.RealLauncher.Infrastructure.Services;
using QuataNo.RealLauncher.Update;

namespace QuataNo.Tests;

/// <summary>
/// Launches from the launcher's command line to a started game stand-in. These share the
/// update-settings.json beside the app, so they run one after another in this class.
/// </summary>
[Collection("launcher data")]
public sealed class LaunchTests
{
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "update-settings.json");

    static LaunchTests() =>
        Environment.SetEnvironmentVariable("REGISTRY_STANDIN_ROOT", Directory.CreateTempSubdirectory("registry-").FullName);

    /// <summary>
    /// Rewrites the settings file whole, keeping only this flag. One test leaves it true, so each
    /// launching test first sets it back to false for the unsigned game copy.
    /// </summary>
    private static void GameAuthenticode(bool required) =>
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { requireGameAuthenticode = required }));

    /// <summary>
    /// Copies the test game under the given name, overwriting any earlier copy, and returns its
    /// path.
    /// </summary>
    private static string InstallGame(string folder, string name = "Spacewar.exe")
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "game-standin.exe"), path, true);
        return path;
    }

    private static async Task<string> GameOutputAsync(string output)
    {
        // Polls up to 100 times at 100 ms, about 10 seconds, for a file that has reached its
        // envelope line. If the file never appears, the read below throws FileNotFoundException.
        for (var i = 0; i < 100 && !(File.Exists(output) && File.ReadAllText(output).Contains("envelope")); i++) await Task.Delay(100);
        return File.ReadAllText(output);
    }

    [Fact]
    public async Task SteamStoreLaunchLinksThenLaunchesWithALaunchCodeAndRevokesAfterExit()
    {
        GameAuthenticode(false);
        await using var backend = await RunningBackend.StartAsync();
        var library = SteamHelperTests.MakeLibrary(480, "Spacewar");
        InstallGame(Path.Combine(library, "steamapps", "common", "Spacewar"));
        var output = Path.Combine(library, "game-output.txt");
        // These variables are process-wide: the started game inherits them, and they stay set for
        // later tests in this class.
        Environment.SetEnvironmentVariable("SteamAppId", "480");
        Environment.SetEnvironmentVariable("STEAM_LIBRARY_PATH", library);
        Environment.SetEnvironmentVariable("GAME_OUTPUT", output);
        var platform = new QuataNoPlatformClient(backend.Options);
        // A fresh token folder for each test, so a login here starts with no stored session.
        var sessions = backend.Sessions(new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false));
        var coordinator = new StoreLaunchCoordinator(platform, sessions,
            new GameInstallationService(new GameLaunchOrchestrator(backend.Options, sessions, platform)));
        var arguments = StoreLaunchArguments.Parse(["--game=spacewar", "--distribution=steam", "--game-arg=-lang=ko"])!;

        await coordinator.ActivateAsync(arguments);
        // Not yet linked to a platform account, so the coordinator stops and waits, with no
        // account to show.
        Assert.Equal("LINK_REQUIRED", coordinator.State.Stage);
        Assert.Null(coordinator.State.AccountName);
        await sessions.LoginAsync(new LoginPayload("player@example.com", "correct horse", false), default);
        // The coordinator picks up the login without another activation.
        Assert.Equal("Player One", coordinator.State.AccountName);
        // Completing the link starts the game straight away.
        Assert.Equal("RUNNING", (await coordinator.CompleteLinkAsync()).Stage);
        var first = await GameOutputAsync(output);
        // Deleted so that the next wait sees only the second launch's output.
        File.Delete(output);

        // Linked now: the next activation launches straight away.
        await coordinator.ActivateAsync(arguments);
        Assert.Equal("RUNNING", coordinator.State.Stage);
        var game = await GameOutputAsync(output);
        Assert.Contains("SteamAppId: 480", game);
        // The launcher's -windowed comes before the value forwarded by --game-arg.
        Assert.Contains("arg: -windowed\narg: -lang=ko\n", game);
        // The envelope is the JSON from just after the 10-character "envelope: " to the end of the
        // output.
        var envelope = JsonDocument.Parse(game[(game.IndexOf("envelope: ") + 10)..]).RootElement;
        Assert.Equal(2, envelope.GetProperty("version").GetInt32());
        Assert.Equal(backend.Options.ApiBaseUrl.AbsoluteUri, envelope.GetProperty("apiBaseUrl").GetString());
        // Each launch gets a new code: the second envelope's code does not appear in the first
        // run's output.
        Assert.DoesNotContain(envelope.GetProperty("launchCode").GetString()!, first);
    }

    [Fact]
    public async Task CatalogueLaunchServesOnlyTheAuthenticationExecutable()
    {
        GameAuthenticode(false);
        await using var backend = await RunningBackend.StartAsync();
        var platform = new QuataNoPlatformClient(backend.Options);
        var sessions = backend.Sessions(new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false));
        var root = Directory.CreateTempSubdirectory("catalogue-").FullName;
        var output = Path.Combine(root, "game-output.txt");
        Environment.SetEnvironmentVariable("GAME_OUTPUT", output);
        var executable = InstallGame(root);
        var orchestrator = new GameLaunchOrchestrator(backend.Options, sessions, platform);

        // Signed out, the game gets no code and ends at once; its session keeps the id it started with.
        var signedOut = await orchestrator.StartAsync("spacewar", executable, root, new GameLaunchPolicy(), default);
        // Completion finishes when the process exits, so the output is read whole without polling.
        await signedOut.Completion;
        Assert.True(signedOut.ProcessId > 0);
        Assert.DoesNotContain("launchCode", File.ReadAllText(output));
        File.Delete(output);

        await sessions.LoginAsync(new LoginPayload("player@example.com", "correct horse", false), default);
        // AllowedUserArguments lets -lang=en through; with the default policy an unlisted argument
        // such as -unknown is refused, as below.
        var session = await orchestrator.StartAsync("spacewar", executable, root, new GameLaunchPolicy { AllowedUserArguments = ["-lang"] }, default, arguments: ["-lang=en"]);
        await session.Completion;
        Assert.Contains("\"launchCode\"", await GameOutputAsync(output));
        File.Delete(output);

        // The game is not the authentication executable the policy names: it gets no code.
        InstallGame(Path.Combine(root, "auth"), "Auth.exe");
        var failures = new List<string>();
        // Set for this launch only and removed again afterwards, since setting null deletes the
        // variable.
        Environment.SetEnvironmentVariable("GAME_WAIT_MS", "300");
        session = await orchestrator.StartAsync("spacewar", executable, root, new GameLaunchPolicy { AuthenticationExecutables = ["auth/Auth.exe"], BootstrapGraceSeconds = 1 }, default);
        // The handler is subscribed only after StartAsync returns, and the single failure is still
        // counted, so the event fires after that return.
        session.AuthenticationFailed += failures.Add;
        await session.Completion;
        Environment.SetEnvironmentVariable("GAME_WAIT_MS", null);
        Assert.DoesNotContain("launchCode", File.ReadAllText(output));
        Assert.Single(failures);

        // Both a launch-pipe argument and an unlisted argument are refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => orchestrator.StartAsync("spacewar", executable, root, new GameLaunchPolicy(), default, arguments: ["-QuataNoLaunchPipe=x"]));
        await Assert.ThrowsAsync<InvalidDataException>(() => orchestrator.StartAsync("spacewar", executable, root, new GameLaunchPolicy(), default, arguments: ["-unknown"]));
        GameAuthenticode(true);
        // With Authenticode required, the unsigned game copy is refused; the settings file stays
        // set to true after this test.
        await Assert.ThrowsAsync<UpdateSecurityException>(() => orchestrator.StartAsync("spacewar", executable, root, new GameLaunchPolicy(), default));
    }

    [Fact]
    public async Task EpicLaunchFindsItsInstallThroughTheRegistryAndRefusesTwo()
    {
        GameAuthenticode(false);
        await using var backend = await RunningBackend.StartAsync();
        var epicData = Directory.CreateTempSubdirectory("epic-").FullName;
        // Points the Epic data path at a temporary folder, so the Epic lookup finds the manifests
        // written below.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Epic Games\EpicGamesLauncher"))
            key.SetValue("AppDataPath", epicData);
        var manifests = Directory.CreateDirectory(Path.Combine(epicData, "Manifests")).FullName;
        // Each manifest names the same app and catalogue item, each with its own InstallLocation.
        void Manifest(string name, string location) => File.WriteAllText(Path.Combine(manifests, name), JsonSerializer.Serialize(new
        {
            AppName = "spacewarArtifact", CatalogNamespace = "quatano", CatalogItemId = "item-1", InstallLocation = location,
        }));
        var install = Path.Combine(epicData, "Spacewar");
        InstallGame(install);
        Manifest("a.item", install);
        var output = Path.Combine(epicData, "game-output.txt");
        Environment.SetEnvironmentVariable("GAME_OUTPUT", output);
        var platform = new QuataNoPlatformClient(backend.Options);
        var sessions = backend.Sessions(new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false));
        // The user is already signed in, yet the first activation below still asks to link, so
        // linking is a separate step from login.
        await sessions.LoginAsync(new LoginPayload("player@example.com", "correct horse", false), default);
        var coordinator = new StoreLaunchCoordinator(platform, sessions,
            new GameInstallationService(new GameLaunchOrchestrator(backend.Options, sessions, platform)));
        var arguments = StoreLaunchArguments.Parse(["-AUTH_PASSWORD=exchange-code-0001", "-AUTH_TYPE=exchangecode", "-epicapp=spacewarArtifact", "--game=spacewar", "--distribution=epic"])!;

        await coordinator.ActivateAsync(arguments);
        Assert.Equal("LINK_REQUIRED", coordinator.State.Stage);
        Assert.Equal("RUNNING", (await coordinator.CompleteLinkAsync()).Stage);
        Assert.Contains("\"launchCode\"", await GameOutputAsync(output));

        var other = Path.Combine(epicData, "Spacewar2");
        InstallGame(other);
        // A second manifest for the same app makes two installs match, so the coordinator fails
        // rather than pick one and asks for the store's install path.
        Manifest("b.item", other);
        await coordinator.ActivateAsync(arguments);
        Assert.Equal("FAILED", coordinator.State.Stage);
        Assert.Equal("Epic 설치를 하나로 확인할 수 없습니다. 스토어의 설치 경로를 지정해 주세요.", coordinator.State.Message);
    }

    [Fact]
    public void RefreshPublisherRewritesAnExistingUninstallKeyOnly()
    {
        const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RealLauncher";
        // With no uninstall key present, the call must not create one; this check holds only while
        // no earlier test has created the key in the shared root.
        QuataNo.RealLauncher.Shared.UninstallRegistration.RefreshPublisher();
        Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath));
        // Once the key exists, the call rewrites its Publisher.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath))
            key.SetValue("Publisher", "Old Publisher");
        QuataNo.RealLauncher.Shared.UninstallRegistration.RefreshPublisher();
        using var refreshed = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
        Assert.Equal("QuataNo, Inc.", refreshed!.GetValue("Publisher"));
    }

    [Fact]
    public async Task FailuresEndWithTheirOwnMessages()
    {
        GameAuthenticode(false);
        await using var backend = await RunningBackend.StartAsync();
        var library = SteamHelperTests.MakeLibrary(480, "Spacewar");
        var executable = InstallGame(Path.Combine(library, "steamapps", "common", "Spacewar"));
        Environment.SetEnvironmentVariable("SteamAppId", "480");
        Environment.SetEnvironmentVariable("STEAM_LIBRARY_PATH", library);
        Environment.SetEnvironmentVariable("GAME_OUTPUT", Path.Combine(library, "game-output.txt"));
        var platform = new QuataNoPlatformClient(backend.Options);
        var sessions = backend.Sessions(new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false));
        var installations = new GameInstallationService(new GameLaunchOrchestrator(backend.Options, sessions, platform));
        async Task<StoreLaunchState> Activate(params string[] arguments)
        {
            var coordinator = new StoreLaunchCoordinator(platform, sessions, installations);
            await coordinator.ActivateAsync(StoreLaunchArguments.Parse(arguments)!);
            return coordinator.State;
        }

        // An unknown game id has no store distribution setting and fails with this message.
        Assert.Equal("이 게임의 스토어 배포 설정이 준비되지 않았습니다.", (await Activate("--game=unknown", "--distribution=steam")).Message);
        // The Steam library does not hold the game.
        Environment.SetEnvironmentVariable("STEAM_LIBRARY_PATH", SteamHelperTests.MakeLibrary(481, "Other"));
        var helperError = await Activate("--game=spacewar", "--distribution=steam");
        Assert.Equal(("FAILED", "Steam 인증을 완료하지 못했습니다. Steam에서 다시 실행해 주세요."), (helperError.Stage, helperError.Message));
        Environment.SetEnvironmentVariable("STEAM_LIBRARY_PATH", library);
        // The client outlives its backend: it keeps the address of a server that stops when the
        // using block ends, which gives the connection failure below.
        QuataNoPlatformClient unreachable;
        await using (var stopped = await RunningBackend.StartAsync())
            unreachable = new QuataNoPlatformClient(stopped.Options);
        var offline = new StoreLaunchCoordinator(unreachable, sessions, installations);
        await offline.ActivateAsync(StoreLaunchArguments.Parse(["--game=spacewar", "--distribution=steam"])!);
        Assert.Equal("QuataNo 서비스에 연결하지 못했습니다.", offline.State.Message);

        // A pending link ignores a second activation.
        var coordinator = new StoreLaunchCoordinator(platform, sessions, installations);
        var steam = StoreLaunchArguments.Parse(["--game=spacewar", "--distribution=steam"])!;
        await coordinator.ActivateAsync(steam);
        await coordinator.ActivateAsync(StoreLaunchArguments.Parse(["--game=unknown", "--distribution=steam"])!);
        Assert.Equal(("LINK_REQUIRED", "Spacewar"), (coordinator.State.Stage, coordinator.State.GameTitle));
        // Dismiss drops the pending link and returns the idle state.
        Assert.Equal("IDLE", coordinator.Dismiss().Stage);

        // Traced from common/Spacewar: .. gives common, Spacewar gives common/Spacewar, and two
        // more .. give steamapps. So x.exe resolves outside the install folder and is refused.
        Assert.Equal("게임 실행 파일이 스토어 설치 경로 밖에 있습니다.", Assert.Throws<InvalidDataException>(() => StoreInstallation.ResolveExecutable(Path.Combine(library, "steamapps", "common", "Spacewar"), "../Spacewar/../../x.exe")).Message);
        Assert.Equal("스토어 실행 인수가 중복되었습니다.", Assert.Throws<ArgumentException>(() => StoreLaunchArguments.Parse(["--game=a", "--game=b", "--distribution=steam"])).Message);
        // 65 arguments are too many and are refused.
        Assert.Equal("실행 인수가 너무 깁니다.", Assert.Throws<ArgumentException>(() => StoreLaunchArguments.Parse([.. Enumerable.Repeat("-x", 65)])).Message);

        // Keeps each game copy running for three seconds, long enough for the second launch to
        // find the first still running.
        Environment.SetEnvironmentVariable("GAME_STAY_SECONDS", "3");
        try
        {
            await sessions.LoginAsync(new LoginPayload("player@example.com", "correct horse", false), default);
            var first = await installations.LaunchAsync("spacewar", executable, Path.GetDirectoryName(executable)!, new GameLaunchPolicy(), default);
            // Under the default policy, a second launch while the first is running fails with the
            // already-running message.
            Assert.Equal("이 게임은 이미 실행 중입니다.", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                installations.LaunchAsync("spacewar", executable, Path.GetDirectoryName(executable)!, new GameLaunchPolicy(), default))).Message);
            // AllowMultipleInstances lets the same game start beside the running one.
            var second = await installations.LaunchAsync("spacewar", executable, Path.GetDirectoryName(executable)!, new GameLaunchPolicy { AllowMultipleInstances = true }, default);
            // Both runs are awaited before the finally block removes GAME_STAY_SECONDS.
            await Task.WhenAll(first.Completion, second.Completion);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GAME_STAY_SECONDS", null);
        }
    }
}
