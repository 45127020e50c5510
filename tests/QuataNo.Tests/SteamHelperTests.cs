/*
 * Runs the RealLauncher.SteamAuth helper as a child process with standard input and output
 * redirected and checks its line protocol and exit codes. On success it prints one JSON line with
 * a hex ticket and the game's install path, then waits for a line on standard input. MakeLibrary
 * builds a minimal Steam library holding one appmanifest, and Start points the helper at it
 * through STEAM_LIBRARY_PATH and controls SteamAppId.
 */
using System.Diagnostics;
using System.Text.Json;

namespace QuataNo.Tests;

/// <summary>
/// The Steam ticket helper run as the launcher runs it, with the steam_api64 stand-in beside it.
/// </summary>
public sealed class SteamHelperTests
{
    private static readonly string Helper = Path.Combine(AppContext.BaseDirectory, "RealLauncher.SteamAuth");

    internal static string MakeLibrary(uint appId, string installDir)
    {
        var library = Directory.CreateTempSubdirectory("steam-library-").FullName;
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", installDir));
        // The manifest holds only appid and installdir in Steam's quoted key-value text, which is
        // enough to find steamapps/common/<installdir>.
        File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"installdir\"\t\t\"{installDir}\"\n}}\n");
        return library;
    }

    private static Process Start(string library, string? steamAppId, params string[] arguments)
    {
        var start = new ProcessStartInfo(Helper) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["STEAM_LIBRARY_PATH"] = library;
        // The inherited SteamAppId is removed first so the runner's own environment can't decide
        // the result; it is set only when the test asks for it.
        start.Environment.Remove("SteamAppId");
        if (steamAppId is not null) start.Environment["SteamAppId"] = steamAppId;
        return Process.Start(start)!;
    }

    [Fact]
    public async Task PrintsTicketAndInstallFolderThenEndsOnALine()
    {
        var library = MakeLibrary(480, "Spacewar");
        using var helper = Start(library, "480", "480");
        // The first output line must be JSON whose ticket is upper-case hex and whose installPath
        // is the app's folder in the library.
        using var line = JsonDocument.Parse(await helper.StandardOutput.ReadLineAsync() ?? "");
        Assert.Matches("^[0-9A-F]+$", line.RootElement.GetProperty("ticket").GetString());
        Assert.Equal(Path.Combine(library, "steamapps", "common", "Spacewar"), line.RootElement.GetProperty("installPath").GetString());
        // Writing any line to the helper lets it exit with code 0, and nothing more is written to
        // standard output.
        await helper.StandardInput.WriteLineAsync("done");
        await helper.WaitForExitAsync();
        Assert.Equal(0, helper.ExitCode);
        Assert.Equal("", await helper.StandardOutput.ReadToEndAsync());
    }

    [Fact]
    public async Task WithoutALineWithin45SecondsTheErrorFollowsAndExitIs1()
    {
        using var helper = Start(MakeLibrary(480, "Spacewar"), "480", "480");
        // Nothing is written to the helper here, so after the ticket line it prints an error line
        // and exits with 1. The test name gives the wait as 45 s, so this test runs about that
        // long.
        Assert.Contains("\"ticket\"", await helper.StandardOutput.ReadLineAsync());
        Assert.Contains("\"error\"", await helper.StandardOutput.ReadLineAsync());
        await helper.WaitForExitAsync();
        Assert.Equal(1, helper.ExitCode);
    }

    [Fact]
    public async Task AnAppMissingFromTheLibraryPrintsAnErrorAndExit1()
    {
        // SteamAppId is what the helper itself sets before init on Windows.
        using var helper = Start(MakeLibrary(480, "Spacewar"), "481", "481");
        var output = await helper.StandardOutput.ReadToEndAsync();
        await helper.WaitForExitAsync();
        Assert.Equal(1, helper.ExitCode);
        Assert.StartsWith("{\"error\":", output);
    }

    [Fact]
    public async Task ABadArgumentExits2AndPrintsNothing()
    {
        // A non-numeric app id makes the helper exit with code 2 before writing anything.
        using var helper = Start(MakeLibrary(480, "Spacewar"), "480", "abc");
        Assert.Equal("", await helper.StandardOutput.ReadToEndAsync());
        await helper.WaitForExitAsync();
        Assert.Equal(2, helper.ExitCode);
    }
}
