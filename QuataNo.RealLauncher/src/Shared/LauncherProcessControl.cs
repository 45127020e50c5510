/*
 * Kills the given process but not its child processes, then waits up to five seconds.
 */
using System.Diagnostics;

namespace QuataNo.RealLauncher.Shared;

public static class LauncherProcessControl
{
    public static void StopOnly(Process launcher)
    {
        if (!launcher.HasExited)
        {
            launcher.Kill(entireProcessTree: false);
        }

        launcher.WaitForExit(5000);
    }
}
