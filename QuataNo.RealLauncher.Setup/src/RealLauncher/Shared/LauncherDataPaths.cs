/*
 * Locates the per-user launcher data folder under local application data, moves or merges older
 * folders into it, and deletes all of them on request. Migration swallows IO and access errors for
 * each folder and carries on. Deletion tries every folder, then throws the collected failures
 * together, and checks each path against the same fixed list before removing it.
 */
namespace QuataNo.RealLauncher.Shared;

public static class LauncherDataPaths
{
    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string CurrentDirectory { get; } =
        Path.Combine(LocalAppData, "QuataNo", "LauncherData");

    public static IReadOnlyList<string> LegacyDirectories { get; } =
    [
        Path.Combine(LocalAppData, "QuataNo", "RealLauncher"),
        Path.Combine(LocalAppData, "QuataNo", "RealLauncher")
    ];

    public static void MigrateLegacyDirectories()
    {
        foreach (var legacyDirectory in LegacyDirectories)
        {
            // Skips missing folders and any that resolve to the current folder, so a folder is
            // never merged into itself.
            if (!Directory.Exists(legacyDirectory) || PathsEqual(legacyDirectory, CurrentDirectory))
                continue;

            try
            {
                // Only the parent is created, so that Move below can rename the legacy folder into
                // place when the current one does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(CurrentDirectory)
                    ?? throw new InvalidOperationException("런처 데이터 경로를 확인할 수 없습니다."));
                if (!Directory.Exists(CurrentDirectory))
                {
                    Directory.Move(legacyDirectory, CurrentDirectory);
                    continue;
                }

                // When both folders exist, files are merged, and the legacy tree is pruned only
                // where it ended up empty.
                MergeDirectory(legacyDirectory, CurrentDirectory);
                TryDeleteEmptyDirectoryTree(legacyDirectory);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public static void DeleteAllKnownData()
    {
        var failures = new List<Exception>();
        foreach (var directory in new[] { CurrentDirectory }.Concat(LegacyDirectories))
        {
            try
            {
                DeleteKnownDirectory(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures.Add(exception);
            }
        }

        if (failures.Count > 0)
            throw new AggregateException("일부 런처 사용자 데이터를 삭제하지 못했습니다.", failures);
    }

    private static void MergeDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);

        // On a name clash the existing destination file wins and the source file stays put. For
        // example, merging legacy a.txt and b.txt into a current folder that already holds a.txt
        // moves only b.txt and leaves the legacy folder non-empty.
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            if (!File.Exists(target))
                File.Move(file, target);
        }

        foreach (var childDirectory in Directory.EnumerateDirectories(source))
        {
            var childInfo = new DirectoryInfo(childDirectory);
            // Reparse points such as junctions are not followed, so whatever they point to is not
            // moved into the data folder.
            if ((childInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                continue;

            MergeDirectory(childDirectory, Path.Combine(destination, childInfo.Name));
        }
    }

    private static void TryDeleteEmptyDirectoryTree(string directory)
    {
        // Children are emptied first so that a parent can be removed once its subfolders are gone.
        // A skipped reparse point still counts as an entry and keeps its parent.
        foreach (var childDirectory in Directory.EnumerateDirectories(directory))
        {
            var childInfo = new DirectoryInfo(childDirectory);
            if ((childInfo.Attributes & FileAttributes.ReparsePoint) == 0)
                TryDeleteEmptyDirectoryTree(childDirectory);
        }

        if (!Directory.EnumerateFileSystemEntries(directory).Any())
            Directory.Delete(directory, recursive: false);
    }

    private static void DeleteKnownDirectory(string directory)
    {
        var fullPath = Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Both sides are normalised to full paths without trailing separators and compared
        // case-insensitively, so only the listed folders can be removed.
        var allowed = new[] { CurrentDirectory }.Concat(LegacyDirectories)
            .Select(path => Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!allowed.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("허용되지 않은 런처 데이터 삭제 경로입니다.");

        if (Directory.Exists(fullPath))
            Directory.Delete(fullPath, recursive: true);
    }

    private static bool PathsEqual(string left, string right) =>
        string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
}
