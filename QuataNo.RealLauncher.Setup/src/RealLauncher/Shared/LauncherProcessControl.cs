using System.Diagnostics;

namespace QuataNo.RealLauncher.Shared;

public static class LauncherProcessControl
{
    /// <summary>
    /// 런처만 종료하고 엔진(게임) 프로세스는 그대로 둔다.
    /// </summary>
    public static void StopOnly(Process launcher)
    {
        // Only the launcher process is killed, so a game started from it keeps running. The wait
        // is capped at 5 seconds.
        if (!launcher.HasExited)
            launcher.Kill(entireProcessTree: false);
        launcher.WaitForExit(5000);
    }
}
