/*
 * Finds and checks where a store-distributed game is installed before launch. Config reads
 * required string settings from a channel's JSON configuration. ResolveEpic uses those settings to
 * filter the Epic launcher's install manifests, read from the folders EpicManifestDirectories
 * lists, down to complete installs of that channel. It then either confirms a directory the caller
 * chose or requires exactly one match. ResolveExecutable joins a relative executable path to that
 * directory and rejects any result that lies outside it or does not exist.
 */
using System.IO;
using System.Text.Json;

namespace QuataNo.RealLauncher.Infrastructure.Platform;

public sealed record StoreSessionResponse(string Status, string GrantToken, int ExpiresInSeconds, string ChallengeToken);

public sealed record StoreLaunchAuthorization(
    string GameKey,
    string Distribution,
    string Token,
    GameCatalogEntry Game,
    string InstallRoot,
    IReadOnlyList<string> Arguments);

public static class StoreInstallation
{
    /// <summary>
    /// Throws InvalidDataException unless Config is a JSON object holding the named property as a
    /// string, so a JSON null or number fails like a missing key.
    /// </summary>
    public static string Config(GameChannel channel, string property)
    {
        if (channel.Config.ValueKind != JsonValueKind.Object ||
            !channel.Config.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"게임 배포 설정에 {property} 항목이 필요합니다.");
        return value.GetString()!;
    }

    public static string ResolveEpic(GameChannel channel, string artifactId, string? selectedInstallDirectory = null)
    {
        // The requested artifact must equal the channel's own id, compared case-sensitively,
        // before any manifest is read.
        if (!string.Equals(artifactId, channel.ArtifactId, StringComparison.Ordinal))
            throw new InvalidDataException("Epic 게임 배포 식별자가 일치하지 않습니다.");
        var manifests = new List<string>();
        foreach (var file in EpicManifestDirectories()
            .Where(Directory.Exists)
            .SelectMany(directory => Directory.EnumerateFiles(directory, "*.item")))
        {
            // Manifests larger than 1 MiB (1,048,576 bytes) are skipped without parsing.
            if (new FileInfo(file).Length > 1024 * 1024) continue;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;
                // A manifest counts only if its app name, catalog namespace and catalog item id
                // match the artifact and the channel's sandboxId and catalogItemId settings, and
                // it is not flagged incomplete. A missing setting makes Config throw
                // InvalidDataException, which the catch below does not take, so the search aborts
                // once an app name matches.
                if (root.GetProperty("AppName").GetString() != artifactId ||
                    root.GetProperty("CatalogNamespace").GetString() != Config(channel, "sandboxId") ||
                    root.GetProperty("CatalogItemId").GetString() != Config(channel, "catalogItemId") ||
                    (root.TryGetProperty("bIsIncompleteInstall", out var incomplete) && incomplete.ValueKind == JsonValueKind.True))
                    continue;
                manifests.Add(root.GetProperty("InstallLocation").GetString()!);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException)
            {
            }
        }
        // Keeps only recorded locations that still exist, and collapses resolved paths that differ
        // only in letter case into one install.
        var installs = manifests.Where(Directory.Exists)
            .Select(InstalledPath.Resolve)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A chosen directory must be absolute and, after the same resolution, match a recorded
        // install ignoring case; it is returned even when several installs exist.
        if (selectedInstallDirectory is not null)
        {
            if (!Path.IsPathFullyQualified(selectedInstallDirectory))
                throw new InvalidDataException("Epic 설치 경로가 올바르지 않습니다.");
            var selected = InstalledPath.Resolve(selectedInstallDirectory);
            if (!installs.Contains(selected, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("Epic 설치 기록과 선택한 경로가 일치하지 않습니다.");
            return selected;
        }
        // Without a chosen directory, both zero and several installs throw.
        if (installs.Count != 1)
            throw new InvalidDataException("Epic 설치를 하나로 확인할 수 없습니다. 스토어의 설치 경로를 지정해 주세요.");
        return installs[0];
    }

    public static IReadOnlyList<string> EpicManifestDirectories()
    {
        // A case-insensitive set, so the default folder and a registry path differing only in case
        // appear once.
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        directories.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests"));
        // Reads both hives in both 32- and 64-bit views, four reads in all. The listed registry
        // errors are ignored, so one inaccessible view does not stop the others.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
            {
                try
                {
                    using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\Epic Games\EpicGamesLauncher");
                    if (key?.GetValue("AppDataPath") is string appData && Path.IsPathFullyQualified(appData))
                        directories.Add(Path.GetFullPath(Path.Combine(appData, "Manifests")));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                }
            }
        return directories.ToArray();
    }

    public static string ResolveExecutable(string installDirectory, string relativeExecutable)
    {
        // The install directory must be absolute, and the executable must be relative, contain no
        // colon and end in .exe.
        if (!Path.IsPathFullyQualified(installDirectory) || Path.IsPathRooted(relativeExecutable) ||
            relativeExecutable.Contains(':') ||
            !relativeExecutable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("게임 실행 경로가 올바르지 않습니다.");
        var root = Path.GetFullPath(installDirectory);
        var executable = Path.GetFullPath(Path.Combine(root, relativeExecutable));
        // For root C:\G and relative path ..\Y.exe, the full path is C:\Y.exe and the relative
        // path is ..\Y.exe, so the call throws. A rooted result means the executable is on another
        // drive.
        var relative = Path.GetRelativePath(root, executable);
        if (relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            Path.IsPathRooted(relative))
            throw new InvalidDataException("게임 실행 파일이 스토어 설치 경로 밖에 있습니다.");
        // Existence is checked on the combined path, but the returned value comes from
        // ResolveUnderRoot using the root and the original relative path.
        if (!File.Exists(executable))
            throw new FileNotFoundException("스토어에서 게임 설치를 확인해 주세요.");
        return InstalledPath.ResolveUnderRoot(root, relativeExecutable);
    }
}
