/*
 * Frees disk space under the install root's .update folder by deleting old entries from its
 * working subfolders. Cleanup gives each subfolder a fixed age limit and keeps only the two newest
 * backup folders. CleanupGameUpdates clears backups, failed and staging outright, and empties
 * downloads except for recent .partial files. Every deletion goes through helpers that swallow
 * failures, so one locked entry never stops the rest. Reclaimed bytes count only deletes that
 * succeeded.
 */
namespace QuataNo.RealLauncher.Update;

public static class UpdateMaintenance
{
    public static void Cleanup(string installRoot)
    {
        var updateRoot = Path.Combine(Path.GetFullPath(installRoot), ".update");
        if (!Directory.Exists(updateRoot))
        {
            return;
        }

        // Each limit is checked against the last write time of top-level entries only; for
        // example, a staging entry last written eight days ago is past its seven-day limit and is
        // removed.
        DeleteOlderThan(Path.Combine(updateRoot, "runner"), TimeSpan.FromDays(2));
        DeleteOlderThan(Path.Combine(updateRoot, "staging"), TimeSpan.FromDays(7));
        DeleteOlderThan(Path.Combine(updateRoot, "failed"), TimeSpan.FromDays(14));
        DeleteOlderThan(Path.Combine(updateRoot, "logs"), TimeSpan.FromDays(30));
        DeleteOlderThan(Path.Combine(updateRoot, "downloads"), TimeSpan.FromDays(7));
        DeleteOlderThan(Path.Combine(updateRoot, "manifests"), TimeSpan.FromDays(30));
        DeleteOlderThan(Path.Combine(updateRoot, "health"), TimeSpan.FromDays(30));
        // Backups are pruned by count rather than by age.
        KeepNewestDirectories(Path.Combine(updateRoot, "backups"), 2);
    }

    public static long CleanupGameUpdates(
        string installRoot,
        TimeSpan? keepPartialsNewerThan = null)
    {
        var updateRoot = Path.Combine(Path.GetFullPath(installRoot), ".update");
        // If .update is itself a reparse point, it is left alone, so this method never deletes
        // through a linked .update folder.
        if (!Directory.Exists(updateRoot) ||
            (File.GetAttributes(updateRoot) & FileAttributes.ReparsePoint) != 0)
        {
            return 0;
        }

        var reclaimed = 0L;
        foreach (var name in new[] { "backups", "failed", "staging" })
        {
            // A zero age puts the boundary at the current time, so in practice every entry in
            // these folders qualifies.
            reclaimed += DeleteOlderThan(Path.Combine(updateRoot, name), TimeSpan.Zero);
        }

        var downloads = Path.Combine(updateRoot, "downloads");
        if (Directory.Exists(downloads))
        {
            // Only .partial files written at or after this boundary survive. With the default of
            // null, the boundary is now, so in effect every download goes. With one hour, a
            // partial file written ten minutes ago is kept.
            var retentionBoundary = DateTime.UtcNow - (keepPartialsNewerThan ?? TimeSpan.Zero);
            foreach (var file in new DirectoryInfo(downloads).EnumerateFiles())
            {
                if (file.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) &&
                    file.LastWriteTimeUtc >= retentionBoundary)
                {
                    continue;
                }
                reclaimed += TryDeleteFile(file);
            }
        }

        return reclaimed;
    }

    /// <summary>
    /// Removes the top-level subfolders and files of root whose last write time is at or before now
    /// minus maximumAge, and returns the bytes freed; a missing root yields 0.
    /// </summary>
    private static long DeleteOlderThan(string root, TimeSpan maximumAge)
    {
        if (!Directory.Exists(root))
        {
            return 0;
        }

        var reclaimed = 0L;
        var boundary = DateTime.UtcNow - maximumAge;
        foreach (var directory in new DirectoryInfo(root).EnumerateDirectories())
        {
            if (directory.LastWriteTimeUtc <= boundary)
            {
                reclaimed += TryDeleteOwnedDirectory(directory);
            }
        }

        foreach (var file in new DirectoryInfo(root).EnumerateFiles())
        {
            if (file.LastWriteTimeUtc <= boundary)
            {
                reclaimed += TryDeleteFile(file);
            }
        }

        return reclaimed;
    }

    private static void KeepNewestDirectories(string root, int count)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        // Sorting newest first and then skipping count entries leaves only the older folders to
        // delete; with five folders and count 2, the three oldest go. Loose files here are never
        // touched.
        foreach (var directory in new DirectoryInfo(root)
            .EnumerateDirectories()
            .OrderByDescending(value => value.LastWriteTimeUtc)
            .Skip(count))
        {
            TryDeleteOwnedDirectory(directory);
        }
    }

    private static long TryDeleteOwnedDirectory(DirectoryInfo directory)
    {
        try
        {
            // A reparse point is counted as zero bytes and deleted without recursion, so the link
            // itself is removed without walking the content it points to.
            var size = (directory.Attributes & FileAttributes.ReparsePoint) == 0
                ? DirectorySize(directory)
                : 0L;
            directory.Delete((directory.Attributes & FileAttributes.ReparsePoint) == 0);
            return size;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Sums file lengths recursively, skipping reparse points and inaccessible entries; any other
    /// failure reports 0, so a sizing error never blocks the delete that follows.
    /// </summary>
    private static long DirectorySize(DirectoryInfo directory)
    {
        try
        {
            return directory.EnumerateFiles("*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                IgnoreInaccessible = true
            }).Sum(static file => file.Length);
        }
        catch
        {
            return 0;
        }
    }

    private static long TryDeleteFile(FileInfo file)
    {
        try
        {
            // The length is read before deleting because it cannot be read afterwards; a failed
            // delete reports 0 bytes.
            var size = file.Length;
            file.Delete();
            return size;
        }
        catch
        {
            return 0;
        }
    }
}
