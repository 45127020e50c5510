/*
 * Writes an update health marker when the launcher is started with "--update-health-file" and
 * "--update-install-root", and reports whether it did. The file must lie inside the install root's
 * ".update/health" folder and end in ".ok", in any case. It receives a JSON body with the process
 * id and the current UTC time. Missing arguments, a rejected path, or any I/O error give false.
 */
using System.Text.Json;
using QuataNo.RealLauncher.Update;

namespace QuataNo.RealLauncher.Application;

public static class UpdateHealthReporter
{
    public static bool TryReport(string[] arguments)
    {
        try
        {
            var healthPath = GetArgument(arguments, "--update-health-file");
            var installRoot = GetArgument(arguments, "--update-install-root");
            if (healthPath is null || installRoot is null) return false;
            var healthDirectory = Path.Combine(Path.GetFullPath(installRoot), ".update", "health");
            if (!FileSystemSafety.IsUnderRoot(healthDirectory, healthPath) ||
                !string.Equals(Path.GetExtension(healthPath), ".ok", StringComparison.OrdinalIgnoreCase)) return false;
            Directory.CreateDirectory(healthDirectory);
            File.WriteAllText(healthPath, JsonSerializer.Serialize(
                new { pid = Environment.ProcessId, observedAt = DateTimeOffset.UtcNow },
                JsonDefaults.Options));
            return true;
        }
        catch { return false; }
    }

    private static string? GetArgument(string[] arguments, string name)
    {
        // Stops one short of the end, so a flag in last position has no value and is skipped; the
        // first case-insensitive match wins.
        for (var index = 0; index < arguments.Length - 1; index++)
            if (string.Equals(arguments[index], name, StringComparison.OrdinalIgnoreCase))
                return arguments[index + 1];
        return null;
    }
}
