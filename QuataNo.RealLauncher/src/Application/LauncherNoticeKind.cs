/*
 * Names the two kinds of launcher notice: maintenance and new game.
 */
namespace QuataNo.RealLauncher.Application;

public enum LauncherNoticeKind
{
    Maintenance,
    NewGame
}
