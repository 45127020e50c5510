namespace QuataNo.RealLauncher.Setup;

/// <summary>
/// What the Windows Forms generator writes on .NET 6+: visual styles on, GDI+ text rendering for
/// new controls.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
