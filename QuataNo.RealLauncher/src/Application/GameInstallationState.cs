/*
 * Holds an installed game's version, entry point, install time and optional identity.
 */
namespace QuataNo.RealLauncher.Application;

public sealed record GameInstallationState(
    string Version,
    string EntryPoint,
    DateTimeOffset InstalledAtUtc,
    string InstallationId = "",
    string? GameKey = null,
    string? Title = null);
