/*
 * Serves one started game's launch-code requests. Start names the pipe, opens the first listener,
 * then starts the process. ServeAsync accepts connections in a loop and hands each one to
 * AnswerAsync without waiting for it. AnswerAsync checks the client process's path and writes a
 * fresh envelope. When the game exits, a cancellation scheduled after the grace ends the loop. The
 * loop then waits for the pending answers and disposes the process.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using QuataNo.RealLauncher.Infrastructure.Platform;

namespace QuataNo.RealLauncher.Application;

/// <summary>
/// One started game. Its launch-code requests arrive over a local named pipe whose name reaches
/// the game as "-QuataNoLaunchPipe=&lt;name&gt;". Each request from a process whose executable resolves
/// to one of the authentication paths gets a fresh envelope as one JSON line; any other request, or
/// a failed callback, raises AuthenticationFailed. Requests are served while the game runs and for
/// the renewal grace after it exits; Completion ends then.
/// </summary>
public sealed class GameLaunchSession
{
    public const string PipeArgument = "-QuataNoLaunchPipe";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The Win32 call reports the process id at the client end of a connected pipe and returns
    /// false when it cannot.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    private readonly Process _process;
    private readonly string _pipeName;
    private readonly string[] _authenticationPaths;
    private readonly Func<CancellationToken, Task<LaunchEnvelope>> _envelope;

    private GameLaunchSession(Process process, string pipeName, string[] authenticationPaths, Func<CancellationToken, Task<LaunchEnvelope>> envelope)
    {
        _process = process;
        _pipeName = pipeName;
        _authenticationPaths = authenticationPaths;
        _envelope = envelope;
    }

    public int ProcessId { get; private set; }
    public Task Completion { get; private set; } = Task.CompletedTask;
    public event Action<string>? AuthenticationFailed;

    public static GameLaunchSession Start(
        ProcessStartInfo startInfo,
        string[] authenticationPaths,
        int renewalGraceSeconds,
        Func<CancellationToken, Task<LaunchEnvelope>> envelope)
    {
        // The "N" format gives 32 hex digits without dashes, so each launch gets its own pipe
        // name.
        var pipeName = "QuataNo-" + Guid.NewGuid().ToString("N");
        startInfo.ArgumentList.Add(PipeArgument + "=" + pipeName);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var session = new GameLaunchSession(process, pipeName, authenticationPaths, envelope);
        // The first listener exists before the game starts, so its first request cannot miss it.
        var firstListener = session.CreateListener();
        try
        {
            if (!process.Start()) throw new InvalidOperationException("게임을 실행하지 못했습니다.");
            // The id is read while the freshly started process is known to be live.
            session.ProcessId = process.Id;
        }
        catch
        {
            // If the start fails, the listener is released so the pipe name is not left open.
            // Completion stays the already completed task.
            firstListener.Dispose();
            throw;
        }
        // A negative grace is clamped, so -5 becomes 0 and serving stops as soon as the game
        // exits.
        session.Completion = session.ServeAsync(firstListener, TimeSpan.FromSeconds(Math.Max(0, renewalGraceSeconds)));
        return session;
    }

    /// <summary>
    /// Allowing the maximum number of instances lets a new listener with the same name open while
    /// earlier connections are still being answered.
    /// </summary>
    private NamedPipeServerStream CreateListener() =>
        new(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream listener, TimeSpan grace)
    {
        using var stop = new CancellationTokenSource();
        // Only the game's exit schedules the stop. The grace delay lets requests keep arriving
        // after the exit.
        _ = _process.WaitForExitAsync().ContinueWith(_ => stop.CancelAfter(grace), TaskScheduler.Default);
        var requests = new List<Task>();
        try
        {
            while (true)
            {
                // Cancellation is the only way out of the loop. It also ends the wait that is
                // pending at that moment.
                try { await listener.WaitForConnectionAsync(stop.Token); }
                catch (OperationCanceledException) { break; }
                var connected = listener;
                // A new listener replaces the connected one before the answer starts, so the next
                // request can connect while this one is answered.
                listener = CreateListener();
                requests.Add(AnswerAsync(connected, stop.Token));
            }
        }
        finally
        {
            // Only the listener that never connected is disposed here. Each connected pipe is
            // disposed by its own AnswerAsync.
            listener.Dispose();
            await Task.WhenAll(requests);
            _process.Dispose();
        }
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        using (pipe)
        {
            try
            {
                // The client is identified by the process id at the other end of the pipe, not by
                // anything it sends.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientId))
                    throw new InvalidOperationException("인증 요청 프로세스를 확인할 수 없습니다.");
                string clientPath;
                using (var client = Process.GetProcessById((int)clientId))
                    clientPath = InstalledPath.Resolve(client.MainModule?.FileName ?? throw new InvalidOperationException("인증 요청 프로세스를 확인할 수 없습니다."));
                // Paths compare without regard to case, so a difference only in letter case still
                // matches.
                if (!_authenticationPaths.Any(path => path.Equals(clientPath, StringComparison.OrdinalIgnoreCase)))
                    throw new UnauthorizedAccessException("허용되지 않은 프로세스의 인증 요청입니다: " + clientPath);
                // Each request gets a newly created envelope. The stop token cancels any request
                // still in progress when the grace ends.
                var envelope = await _envelope(cancellationToken);
                // The envelope goes out as one UTF-8 JSON line with camelCase names and a trailing
                // newline, so the client can read a single line.
                var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(envelope, JsonOptions) + "\n");
                await pipe.WriteAsync(line, cancellationToken);
                await pipe.FlushAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                // Every failure is reported only through the event, cancellation included. Nothing
                // is written to the client, and the pipe just closes.
                AuthenticationFailed?.Invoke(exception.Message);
            }
        }
    }
}
