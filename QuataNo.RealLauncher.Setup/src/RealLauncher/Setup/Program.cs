/*
 * Picks a mode from the first argument, ignoring case: "--uninstall-worker" runs a windowless
 * uninstall, "--uninstall" opens the uninstaller window, and anything else opens the installer.
 */
namespace QuataNo.RealLauncher.Setup;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length != 0
            && string.Equals(
                args[0],
                "--uninstall-worker",
                StringComparison.OrdinalIgnoreCase))
        {
            // The install root is the second argument, or the default if it is absent;
            // "--delete-data" anywhere after the root also removes user data.
            string installRoot = args.Length > 1
                ? args[1]
                : InstallerEngine.DefaultInstallRoot;
            bool removeUserData = args.Skip(2).Any(
                (argument) => string.Equals(
                    argument,
                    "--delete-data",
                    StringComparison.OrdinalIgnoreCase));
            InstallerEngine.UninstallWorkerAsync(installRoot, removeUserData)
                .GetAwaiter()
                .GetResult();
            return;
        }
        if (args.Length != 0
            && string.Equals(args[0], "--uninstall", StringComparison.OrdinalIgnoreCase))
        {
            Application.Run(new UninstallerForm());
            return;
        }
        Application.Run(new InstallerForm());
    }
}
