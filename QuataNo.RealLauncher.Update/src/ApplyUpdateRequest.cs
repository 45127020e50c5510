/*
 * Immutable record carrying the install, staging and backup paths, versions, health token and
 * timeout, parent process id, manifest and package paths, and restart arguments for one update.
 */
namespace QuataNo.RealLauncher.Update;

public sealed record ApplyUpdateRequest(
    string InstallRoot,
    string StagingRoot,
    string BackupRoot,
    string LauncherRelativePath,
    string Channel,
    string PreviousVersion,
    string TargetVersion,
    string HealthToken,
    int ParentProcessId,
    int HealthTimeoutSeconds,
    string ManifestEnvelopePath,
    string PackagePath,
    string[] RestartArguments,
    string? ProtectedRestartArguments = null);
