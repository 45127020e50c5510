/*
 * Reads and writes the installed-version record kept as version.json in the install root. A
 * missing file, a null document or invalid JSON all yield a default built from the caller's
 * fallback version, channel "stable" and DateTimeOffset.MinValue. Writes go to a .tmp sibling that
 * is then moved over the target instead of rewriting it in place.
 */
using System.Text.Json;

namespace QuataNo.RealLauncher.Update;

public static class UpdateStateStore
{
    public static InstalledVersionState Read(string installRoot, string fallbackVersion)
    {
        var path = Path.Combine(installRoot, "version.json");
        if (!File.Exists(path))
        {
            return new InstalledVersionState(fallbackVersion, "stable", DateTimeOffset.MinValue, null, null);
        }

        try
        {
            return JsonSerializer.Deserialize<InstalledVersionState>(
                File.ReadAllText(path),
                JsonDefaults.Options) ?? new InstalledVersionState(fallbackVersion, "stable", DateTimeOffset.MinValue, null, null);
        }
        catch (JsonException)
        {
            return new InstalledVersionState(fallbackVersion, "stable", DateTimeOffset.MinValue, null, null);
        }
    }

    public static void Write(string installRoot, InstalledVersionState state)
    {
        var path = Path.Combine(installRoot, "version.json");
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, JsonDefaults.Options));
        File.Move(temporary, path, overwrite: true);
    }
}
