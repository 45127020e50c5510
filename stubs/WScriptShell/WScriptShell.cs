// Stand-in for Windows Script Host's WScript.Shell COM object, compiled into the Setup only where
// the OS is not Windows (Mono has no COM). Type.GetTypeFromProgID answers the program's class that
// carries that ProgId, as Mono's own CreateObject does; other types go to System.Type.
using System.Reflection;
using System.Runtime.InteropServices;

namespace QuataNo.RealLauncher.Setup;

internal abstract class Type
{
    public static System.Type? GetTypeFromProgID(string progId) =>
        typeof(Type).Assembly.GetTypes().FirstOrDefault(type =>
            string.Equals(type.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase));
}

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public WshShortcut CreateShortcut(string path) => new(path);
}

/// <summary>
/// Save writes the shortcut as a small text file naming its target, arguments, folder and icon.
/// </summary>
public sealed class WshShortcut(string fullName)
{
    public string FullName { get; } = fullName;
    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconLocation { get; set; } = "";

    public void Save()
    {
        File.WriteAllLines(FullName,
        [
            "[Shortcut]",
            "Target=" + TargetPath,
            "Arguments=" + Arguments,
            "WorkingDirectory=" + WorkingDirectory,
            "Description=" + Description,
            "IconLocation=" + IconLocation,
        ]);
    }
}
