/*
 * Installed version, channel and install time, with optional previous version and backup path.
 */
namespace QuataNo.RealLauncher.Update;

public sealed record InstalledVersionState(
    string Version,
    string Channel,
    DateTimeOffset InstalledAtUtc,
    string? PreviousVersion = null,
    string? BackupPath = null);
