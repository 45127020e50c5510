/*
 * Tests for the launcher's shared data folder: moving legacy data, the token store's copy of a
 * legacy session file, the diagnostics log, deleting known data, and stopping a process.
 * TestHome's module initializer points XDG_DATA_HOME at a fresh temp folder before any test runs,
 * so paths built from local application data land there. The collection attribute keeps these
 * tests from running at the same time as SettingsTests, which uses the same folders.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using QuataNo.RealLauncher.Infrastructure.Security;
using QuataNo.RealLauncher.Shared;

namespace QuataNo.Tests;

internal static class TestHome
{
    /// <summary>
    /// The launcher's data folders live under the user's local application data: the tests get
    /// their own, before anything reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("local-app-data-").FullName);
}

/// <summary>Shares the launcher's data folder with the launch tests, which write its log.</summary>
[Collection("launcher data")]
public sealed class SharedDataTests
{
    [Fact]
    public void LegacyDataMovesOrMergesCurrentFilesWinAndDeletionKeepsToKnownFolders()
    {
        var legacy = LauncherDataPaths.LegacyDirectories[0];
        var current = LauncherDataPaths.CurrentDirectory;
        Directory.CreateDirectory(Path.Combine(legacy, "logs"));
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "legacy");
        File.WriteAllText(Path.Combine(legacy, "logs", "old.log"), "log");
        Directory.CreateDirectory(current);
        File.WriteAllText(Path.Combine(current, "settings.json"), "current");

        // A file already in the current folder wins, so its settings.json keeps "current". A file
        // that exists only in legacy, such as logs/old.log, ends up in the current folder, while
        // the legacy settings.json stays in place.
        LauncherDataPaths.MigrateLegacyDirectories();
        Assert.Equal("current", File.ReadAllText(Path.Combine(current, "settings.json")));
        Assert.True(File.Exists(Path.Combine(current, "logs", "old.log")));
        Assert.Equal("legacy", File.ReadAllText(Path.Combine(legacy, "settings.json")));

        // A legacy session token is copied, not moved.
        File.WriteAllBytes(Path.Combine(legacy, "session.dat"), [1, 2, 3]);
        var tokens = Directory.CreateTempSubdirectory("tokens-").FullName;
        // The constructor's default is to migrate legacy data, and doing so copies session.dat
        // into the token folder.
        _ = new RefreshTokenStore(tokens);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(tokens, "session.dat")));
        Assert.True(File.Exists(Path.Combine(legacy, "session.dat")));

        // Two writes must give exactly two tagged lines, even though the first message contains a
        // newline.
        LauncherDiagnostics.Write("Test", "first\nline");
        LauncherDiagnostics.Write("Test", "second");
        var log = Directory.GetFiles(Path.Combine(current, "logs"), "launcher-*.log").Single();
        Assert.Equal(2, File.ReadAllLines(log).Count(line => line.Contains("[Test]")));

        var sibling = Path.Combine(Path.GetDirectoryName(current)!, "Other");
        Directory.CreateDirectory(sibling);
        // DeleteAllKnownData removes the current and legacy folders but leaves an unrelated
        // sibling folder under the same parent untouched.
        LauncherDataPaths.DeleteAllKnownData();
        Assert.False(Directory.Exists(current) || Directory.Exists(legacy));
        Assert.True(Directory.Exists(sibling));
    }

    [Fact]
    public void StopOnlyEndsTheLauncherProcess()
    {
        using var launcher = Process.Start("sleep", "30");
        // StopOnly must have ended the given process by the time it returns, since HasExited is
        // checked straight after.
        LauncherProcessControl.StopOnly(launcher);
        Assert.True(launcher.HasExited);
    }
}
