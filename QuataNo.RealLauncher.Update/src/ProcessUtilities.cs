/*
 * Waits, up to a timeout, for a process given by id to exit. It returns at once for ids of zero or
 * below and treats an id with no running process as already exited.
 */
using System.Diagnostics;

namespace QuataNo.RealLauncher.Update;

public static class ProcessUtilities
{
    public static async Task WaitForExitAsync(
        int processId,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (processId <= 0)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // When the timeout or the caller's token fires first, the wait throws
            // OperationCanceledException, which is not caught here.
            timeoutSource.CancelAfter(timeout);
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (ArgumentException)
        {
            // The process no longer exists.
        }
    }
}
