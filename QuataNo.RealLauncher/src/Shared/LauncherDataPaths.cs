/*
 * Locates the launcher's per-user data folder under local application data and manages the folders
 * listed in LegacyDirectories. MigrateLegacyDirectories moves or merges each existing listed
 * folder into the current one, and DeleteAllKnownData removes the current folder and the listed
 * folders together. Deletion checks the known list again before removing anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace QuataNo.RealLauncher.Shared;

public static class LauncherDataPaths
{
    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static IReadOnlyList<string> LegacyDirectories { get; } = new ReadOnlyCollection<string>(
    [
        Path.Combine(LocalAppData, "QuataNo", "RealLauncher"),
        Path.Combine(LocalAppData, "QuataNo", "RealLauncher"),
    ]);

    public static string CurrentDirectory => Path.Combine(LocalAppData, "QuataNo", "LauncherData");

    public static void MigrateLegacyDirectories()
    {
        foreach (var source in LegacyDirectories)
        {
            // A missing source, or one that resolves to the current folder, is skipped.
            if (!Directory.Exists(source) || PathsEqual(source, CurrentDirectory))
            {
                continue;
            }

            // Only IO and access errors are absorbed; any other exception, such as the
            // InvalidOperationException for a path with no parent, propagates to the caller.
            try
            {
                // The parent is created first because Directory.Move needs the destination's
                // parent to exist.
                Directory.CreateDirectory(
                    Path.GetDirectoryName(CurrentDirectory)
                    ?? throw new InvalidOperationException("런처 데이터 경로를 확인할 수 없습니다."));
                // When no current folder exists yet, the whole source is moved in one step;
                // otherwise its contents are merged.
                if (!Directory.Exists(CurrentDirectory))
                {
                    Directory.Move(source, CurrentDirectory);
                    continue;
                }

                MergeDirectory(source, CurrentDirectory);
                // After the merge, only emptied folders are removed, so files that could not be
                // moved keep their source folders.
                TryDeleteEmptyDirectoryTree(source);
            }
            catch (IOException)
            {
                // 이전 폴더를 사용 중이면 그대로 두고 다음 시작 때 다시 확인합니다.
            }
            catch (UnauthorizedAccessException)
            {
                // 권한이 없으면 이전 폴더를 그대로 두고 다음 시작 때 다시 확인합니다.
            }
        }
    }

    public static void DeleteAllKnownData()
    {
        var errors = new List<Exception>();
        // Errors are collected per folder so one failure does not stop the rest, and they are
        // thrown together afterwards. The InvalidOperationException from the path check is not
        // caught here.
        foreach (var directory in new[] { CurrentDirectory }.Concat(LegacyDirectories))
        {
            try
            {
                DeleteKnownDirectory(directory);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                errors.Add(error);
            }
        }

        if (errors.Count > 0)
        {
            throw new AggregateException("일부 런처 사용자 데이터를 삭제하지 못했습니다.", errors);
        }
    }

    private static void MergeDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            // A file whose name already exists in the destination stays in the source, so the copy
            // already in the current folder is kept.
            if (!File.Exists(target))
            {
                File.Move(file, target);
            }
        }

        foreach (var child in Directory.EnumerateDirectories(source))
        {
            var info = new DirectoryInfo(child);
            // Reparse points such as symlinks and junctions are not followed, so the merge stays
            // inside the source tree.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }

            MergeDirectory(child, Path.Combine(destination, info.Name));
        }
    }

    /// <summary>
    /// Deletes directories bottom-up once they are empty; a folder still holding leftover files or
    /// a reparse point stays.
    /// </summary>
    private static void TryDeleteEmptyDirectoryTree(string directory)
    {
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            var info = new DirectoryInfo(child);
            if ((info.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                TryDeleteEmptyDirectoryTree(child);
            }
        }

        if (!Directory.EnumerateFileSystemEntries(directory).Any())
        {
            Directory.Delete(directory, recursive: false);
        }
    }

    private static void DeleteKnownDirectory(string directory)
    {
        // Trailing separators of both kinds are trimmed so a path ending in a separator matches
        // the same path without one.
        var fullPath = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var knownPaths = new[] { CurrentDirectory }.Concat(LegacyDirectories)
            .Select(path => Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
        // Any path outside the known list, compared case-insensitively, is refused before the
        // recursive delete.
        if (!knownPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("허용되지 않은 런처 데이터 삭제 경로입니다.");
        }

        if (Directory.Exists(fullPath))
        {
            Directory.Delete(fullPath, recursive: true);
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively; only the primary separator is trimmed here.
    /// </summary>
    private static bool PathsEqual(string left, string right) => string.Equals(
        Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
        Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase);
}
