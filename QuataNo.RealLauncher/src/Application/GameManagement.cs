/*
 * Plain records: one game's install and management state, and a cache clear's freed bytes and
 * deleted directory count.
 */
namespace QuataNo.RealLauncher.Application;

public sealed record GameManagementState(
    string GameId,
    string Title,
    bool Installed,
    string InstallPath,
    string Version,
    long InstalledBytes,
    bool Busy,
    bool DirectManaged);

public sealed record CacheClearResult(
    long ClearedBytes,
    int DeletedDirectories);
