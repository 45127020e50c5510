/*
 * Declares the three update dispositions: none, optional and mandatory.
 */
namespace QuataNo.RealLauncher.Update;

public enum LauncherUpdateDisposition
{
    None,
    Optional,
    Mandatory,
}
