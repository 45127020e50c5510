/*
 * Lets a caller pause and resume work that awaits WaitIfPausedAsync at its checkpoints. A non-null
 * TaskCompletionSource held under a lock marks the paused state. Resume clears it and completes
 * it, which releases every waiter at once.
 */
using System.Threading.Tasks;

namespace QuataNo.RealLauncher.Update;

public sealed class UpdateOperationControl
{
    private readonly object _sync = new();
    private TaskCompletionSource<bool>? _resumeSignal;

    public bool IsPaused
    {
        get
        {
            lock (_sync)
                return _resumeSignal is not null;
        }
    }

    public bool Pause()
    {
        lock (_sync)
        {
            if (_resumeSignal is not null)
                return false;
            // Asynchronous continuations keep awaiting code from running inline inside Resume's
            // TrySetResult call.
            _resumeSignal = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    public bool Resume()
    {
        TaskCompletionSource<bool>? resumeSignal;
        lock (_sync)
        {
            resumeSignal = _resumeSignal;
            _resumeSignal = null;
        }
        // The signal is completed outside the lock; false means nothing was paused.
        return resumeSignal?.TrySetResult(true) == true;
    }

    public async ValueTask WaitIfPausedAsync(CancellationToken cancellationToken = default)
    {
        Task? wait;
        lock (_sync)
            wait = _resumeSignal?.Task;
        if (wait is not null)
            await wait.WaitAsync(cancellationToken);
    }
}
