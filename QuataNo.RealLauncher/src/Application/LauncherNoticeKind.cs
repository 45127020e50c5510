using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuataNo.RealLauncher.Update;

namespace QuataNo.RealLauncher.Application;

/// <summary>
/// The kinds of notice the launcher can show.
/// </summary>
public enum LauncherNoticeKind
{
    Maintenance,
    NewGame
}
