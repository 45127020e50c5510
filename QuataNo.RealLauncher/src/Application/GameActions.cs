/*
 * Records carry an operation's accept result, its progress events and point-in-time snapshots.
 * GameOperationRuntime keeps the live state of one running operation: its identity, start time, a
 * control object, a cancellation source and a download speed estimate. UpdateSpeed and ResetSpeed
 * share the sample fields under one lock, so progress reports from different threads see a
 * consistent baseline.
 */
using QuataNo.RealLauncher.Update;

namespace QuataNo.RealLauncher.Application;

public sealed record GameActionResult(bool Accepted, string Message);

public sealed record GameOperationEvent(
    string GameId,
    string Stage,
    double Percent,
    string Message,
    string State,
    string ActionLabel,
    string Version,
    string? CompletionKind = null,
    GameOperationSnapshot? Operation = null);

public sealed record GameOperationSnapshot(
    string GameId,
    string Title,
    string OperationKind,
    string Stage,
    double Percent,
    string Message,
    string Status,
    long BytesReceived,
    long TotalBytes,
    double BytesPerSecond,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string? CompletionKind = null)
{
    /// <summary>
    /// Only these three exact, case-sensitive status strings end an operation, and any other value
    /// counts as still active.
    /// </summary>
    public bool IsTerminal =>
        Status is "completed" or "cancelled" or "error";
}

internal sealed class GameOperationRuntime
{
    /// <summary>
    /// Samples closer together than this return the previous rate unchanged, so very short
    /// intervals do not produce spiky readings.
    /// </summary>
    private const double MinimumSpeedSampleSeconds = 0.5d;

    private long _lastBytes;
    private long _lastSampleTimestamp;
    private double _bytesPerSecond;
    private bool _hasSpeedBaseline;
    private readonly object _speedSync = new();

    public GameOperationRuntime(string gameId, string title, string operationKind, bool trackInDownloads)
    {
        GameId = gameId;
        Title = title;
        OperationKind = operationKind;
        TrackInDownloads = trackInDownloads;
        StartedAtUtc = DateTimeOffset.UtcNow;
    }

    public string GameId { get; }
    public string Title { get; }
    public string OperationKind { get; }
    public bool TrackInDownloads { get; }
    public DateTimeOffset StartedAtUtc { get; }
    public UpdateOperationControl Control { get; } = new();
    public CancellationTokenSource Cancellation { get; } = new();

    public double UpdateSpeed(string stage, long bytes, bool paused)
    {
        lock (_speedSync)
        {
            // Pausing, leaving the downloading stage or reporting no bytes clears the baseline, so
            // the next download sample starts fresh and reports zero.
            if (paused || !string.Equals(stage, "downloading", StringComparison.Ordinal) || bytes <= 0)
            {
                ResetSpeedUnsafe();
                return 0d;
            }

            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // A byte count below the last one, as after a restarted transfer, sets a new baseline
            // instead of giving a negative rate.
            if (!_hasSpeedBaseline || bytes < _lastBytes)
            {
                _lastBytes = bytes;
                _lastSampleTimestamp = now;
                _hasSpeedBaseline = true;
                _bytesPerSecond = 0d;
                return 0d;
            }

            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_lastSampleTimestamp, now).TotalSeconds;
            if (elapsed < MinimumSpeedSampleSeconds)
            {
                return _bytesPerSecond;
            }

            var instantaneous = (bytes - _lastBytes) / elapsed;
            // The first measured rate is taken as is, and later ones blend 65% old with 35% new:
            // for example, 1000 B/s old and 2000 B/s new give 1350 B/s.
            _bytesPerSecond = _bytesPerSecond <= 0d
                ? instantaneous
                : (_bytesPerSecond * 0.65d) + (instantaneous * 0.35d);
            _lastBytes = bytes;
            _lastSampleTimestamp = now;
            return _bytesPerSecond;
        }
    }

    public void ResetSpeed()
    {
        lock (_speedSync)
        {
            ResetSpeedUnsafe();
        }
    }

    /// <summary>
    /// Callers must already hold _speedSync.
    /// </summary>
    private void ResetSpeedUnsafe()
    {
        _lastBytes = 0;
        _lastSampleTimestamp = 0;
        _bytesPerSecond = 0d;
        _hasSpeedBaseline = false;
    }
}
