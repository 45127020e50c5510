/*
 * Starts the Steam ticket helper with the app id and reads one JSON line from its output. That
 * line carries either an "error" or the ticket and the install path. The proof keeps the helper
 * process running while it is held. Disposing it sends an empty line and waits up to 10 seconds
 * for the helper to exit, killing it if the wait fails.
 */
using System.Diagnostics;
using System.Text.Json;

namespace QuataNo.RealLauncher.Application;

/// <summary>
/// A Steam web-API ticket from the Steam ticket helper (RealLauncher.SteamAuth beside the
/// launcher). The helper keeps the ticket alive until this is disposed, which writes it a line and
/// waits for it to cancel the ticket and exit.
/// </summary>
public sealed class SteamLaunchProof : IAsyncDisposable
{
    private const string HelperName = "RealLauncher.SteamAuth";
    private readonly Process _helper;

    private SteamLaunchProof(Process helper, string ticket, string installPath)
    {
        _helper = helper;
        Ticket = ticket;
        InstallPath = installPath;
    }

    public string Ticket { get; }
    public string InstallPath { get; }

    public static async Task<SteamLaunchProof> CreateAsync(string appId, CancellationToken cancellationToken)
    {
        // The helper is looked up beside the launcher's own files, with ".exe" added only on
        // Windows.
        var helperPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? HelperName + ".exe" : HelperName);
        var startInfo = new ProcessStartInfo(helperPath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add(appId);
        var helper = Process.Start(startInfo) ?? throw new InvalidOperationException("Steam 인증 도우미를 실행하지 못했습니다.");
        try
        {
            var line = await helper.StandardOutput.ReadLineAsync(cancellationToken);
            // A null line means the helper closed its output without answering. Exit code 2 maps
            // to the bad-app-id message, and any other code maps to the generic one.
            if (line is null)
            {
                await helper.WaitForExitAsync(cancellationToken);
                throw new InvalidOperationException(helper.ExitCode == 2
                    ? "Steam 앱 번호가 올바르지 않습니다."
                    : "Steam 인증을 완료하지 못했습니다. Steam에서 다시 실행해 주세요.");
            }
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // An "error" property takes precedence even if a ticket is also present.
            if (root.TryGetProperty("error", out var error))
                throw new InvalidOperationException(error.GetString());
            return new SteamLaunchProof(helper, root.GetProperty("ticket").GetString()!, root.GetProperty("installPath").GetString()!);
        }
        catch
        {
            // On any failure, including cancellation or bad JSON, the helper is killed if it is
            // still running and then disposed.
            if (!helper.HasExited) helper.Kill();
            helper.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The empty line is the helper's signal to cancel the ticket and exit.
            await _helper.StandardInput.WriteLineAsync();
            await _helper.StandardInput.FlushAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _helper.WaitForExitAsync(timeout.Token);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException)
        {
            // A broken input pipe or the 10-second timeout ends in a kill, so the helper does not
            // outlive the proof.
            if (!_helper.HasExited) _helper.Kill();
        }
        finally
        {
            _helper.Dispose();
        }
    }
}
