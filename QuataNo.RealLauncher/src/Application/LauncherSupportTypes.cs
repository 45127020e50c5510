/*
 * Groups the launcher host's operations as delegates in one immutable record, so application code
 * can drive windows, the cache, updates, tray and exit by calling them; the AI window callbacks
 * receive an AiWindowContext.
 */
using System;
using System.Threading.Tasks;

namespace QuataNo.RealLauncher.Application;

/// <summary>
/// The bool returned by the toggle callbacks and StartLauncherUpdate is given no meaning here, so
/// the host's implementation defines it.
/// </summary>
public sealed record LauncherHostActions(
    Func<string, string> ChooseInstallDirectory,
    Func<Task<long>> ClearLauncherCacheAsync,
    Func<string> GetWebView2Version,
    Action RestoreLauncher,
    Action NotifyAttention,
    Action RegisterPresenceActivity,
    Action<AiWindowContext> ShowAiWindow,
    Func<AiWindowContext, bool> ToggleAiWindow,
    Action HideAiWindow,
    Action MinimizeAiWindow,
    Action<bool> SetAiWindowTopMost,
    Action BeginAiWindowDrag,
    Action<string> BeginAiWindowResize,
    Action ShowFriendsWindow,
    Func<bool> ToggleFriendsWindow,
    Action HideFriendsWindow,
    Action MinimizeFriendsWindow,
    Action<bool> SetFriendsWindowTopMost,
    Action BeginFriendsWindowDrag,
    Action<string> BeginFriendsWindowResize,
    Func<bool> StartLauncherUpdate,
    Action ExitLauncher,
    Action HideLauncherToTray,
    Action CancelLauncherClose);

/// <summary>
/// Passed to ShowAiWindow and ToggleAiWindow; nothing here validates these strings, so null or
/// empty values reach the host unchanged.
/// </summary>
public sealed record AiWindowContext(
    string View,
    string GameId,
    string GameTitle,
    string Language);
