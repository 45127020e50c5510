/*
 * Extracts an update archive into a directory without letting entries escape it, follow links, or
 * exceed size, count and disk-space limits. ExtractZipSafelyAsync checks the whole archive and
 * free space first, then writes entry by entry, passing each name through ResolveUnderRoot and
 * ValidateRelativePath and checking the directories on the way for reparse points. Violations
 * throw UpdateSecurityException, and pausing is cooperative through UpdateOperationControl.
 */
using System.IO.Compression;
using System.Linq;

namespace QuataNo.RealLauncher.Update
{
    public static class FileSystemSafety
    {
        /// <summary>
        /// The trailing separator matters: for root C:\app, a result of C:\app2\x would pass a
        /// plain prefix test but fails against C:\app\.
        /// </summary>
        public static string ResolveUnderRoot(string root, string relativePath)
        {
            ValidateRelativePath(relativePath);
            string rootFull = Path.GetFullPath(root);
            string rootPrefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
            string resolved = Path.GetFullPath(Path.Combine(rootPrefix, relativePath));
            if (!resolved.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new UpdateSecurityException("업데이트 경로가 허용된 루트를 벗어났습니다.");
            return resolved;
        }

        /// <summary>
        /// Empty segments catch "a//b" and a trailing separator. Segments ending in a space or dot
        /// are refused, and "logs\con.txt" fails as a reserved name.
        /// </summary>
        public static void ValidateRelativePath(string path)
        {
            string[] parts = path.Split('/', '\\');
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains('\0') || path.Contains(':') ||
                parts.Any(part => part == "." || part == ".." || part.Length == 0 || part != part.TrimEnd(' ', '.') ||
                                  part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || IsReservedWindowsName(part)))
            {
                throw new UpdateSecurityException("안전하지 않은 상대 경로입니다: " + path);
            }
        }

        public static async Task ExtractZipSafelyAsync(string archivePath, string destinationRoot, long maximumExtractedBytes, int maximumEntries = 200_000, double maximumCompressionRatio = 1000, CancellationToken cancellationToken = default, UpdateOperationControl? operationControl = null, IProgress<(long Extracted, long Total)>? progress = null)
        {
            if (maximumExtractedBytes <= 0 || maximumEntries <= 0 || maximumCompressionRatio <= 0) throw new UpdateSecurityException("압축 해제 보안 제한값이 올바르지 않습니다.");
            Directory.CreateDirectory(destinationRoot);
            RejectReparsePoint(destinationRoot);
            using ZipArchive archive = ZipFile.OpenRead(archivePath);
            // The first pass rejects the archive on entry count, declared total or compression
            // ratio before anything is written. checked turns a long overflow into an
            // OverflowException.
            if (archive.Entries.Count > maximumEntries) throw new UpdateSecurityException("압축 파일 항목 수가 허용 한도를 초과했습니다.");
            long total = 0; foreach (ZipArchiveEntry entry in archive.Entries)
            {
                total = checked(total + entry.Length); if (total > maximumExtractedBytes) throw new UpdateSecurityException("압축 해제 크기가 허용 한도를 초과했습니다.");
                // Only entries over 10 MiB are ratio-tested. For example, 20 MiB from 10 KiB
                // compressed gives 2048, which is above the default 1000, so it throws.
                if (entry.Length > 10 * 1024 * 1024 && (entry.CompressedLength <= 0 || (double)entry.Length / entry.CompressedLength > maximumCompressionRatio)) throw new UpdateSecurityException("비정상적으로 높은 압축률의 파일이 포함되어 있습니다.");
            }
            EnsureDiskCapacity(destinationRoot, total);
            // total is recounted here for file entries only, while totalBytes keeps the first-pass
            // figure as the progress denominator.
            long totalBytes = total; long extracted = 0; var reportClock = System.Diagnostics.Stopwatch.StartNew(); total = 0; foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (operationControl != null) await operationControl.WaitIfPausedAsync(cancellationToken);
                // Directory entries end in a separator, which is trimmed here. A name made only of
                // separators becomes empty and is skipped.
                string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                if (relativePath.Length == 0) continue;
                string target = ResolveUnderRoot(destinationRoot, relativePath);
                EnsureNoReparsePointInPath(destinationRoot, target);
                // An empty Name marks a directory entry.
                if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); RejectReparsePoint(target); continue; }
                total = checked(total + entry.Length); if (total > maximumExtractedBytes) throw new UpdateSecurityException("압축 해제 크기가 허용 한도를 초과했습니다.");
                // Reparse points are rechecked after the parents are created. CreateNew makes a
                // duplicate entry path throw IOException instead of overwriting the first file.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!); EnsureNoReparsePointInPath(destinationRoot, target);
                await using Stream input = entry.Open(); await using FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                byte[] buffer = new byte[128 * 1024]; int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    if (operationControl != null) await operationControl.WaitIfPausedAsync(cancellationToken);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken); extracted += read;
                    // Reports go out at most once per 200 ms, and the report after the loop always
                    // sends the final count.
                    if (progress != null && reportClock.ElapsedMilliseconds >= 200) { reportClock.Restart(); progress.Report((extracted, totalBytes)); }
                }
            }
            progress?.Report((extracted, totalBytes));
        }

        /// <summary>
        /// Deletes recursively only when the directory is not itself a reparse point, so a junction
        /// is removed without touching its target. IO and access errors are swallowed.
        /// </summary>
        public static void TryDeleteDirectory(string path)
        {
            try { if (!Directory.Exists(path)) return; DirectoryInfo directory = new DirectoryInfo(path); directory.Delete((directory.Attributes & FileAttributes.ReparsePoint) == 0); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A candidate equal to the root written without a trailing separator returns false,
        /// because the prefix carries one.
        /// </summary>
        public static bool IsUnderRoot(string root, string candidate)
        {
            string rootFull = Path.GetFullPath(root); string prefix = EnsureTrailingSeparator(rootFull);
            return Path.GetFullPath(candidate).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string EnsureTrailingSeparator(string path) => path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
        /// <summary>
        /// Strips the last extension and trailing spaces and dots, so "nul.txt" and "COM1" match
        /// but "COM0" and "COM10" do not.
        /// </summary>
        private static bool IsReservedWindowsName(string segment)
        {
            string name = Path.GetFileNameWithoutExtension(segment).TrimEnd(' ', '.');
            return name.Equals("CON", StringComparison.OrdinalIgnoreCase) || name.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("AUX", StringComparison.OrdinalIgnoreCase) || name.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                   (name.Length == 4 && (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && name[3] is >= '1' and <= '9');
        }

        /// <summary>
        /// Needs the bytes plus the larger of 512 MiB or a tenth of the bytes: 2 GiB needs 2.5 GiB
        /// free, and 10 GiB needs 11 GiB.
        /// </summary>
        private static void EnsureDiskCapacity(string destinationRoot, long bytes)
        {
            string? driveRoot = Path.GetPathRoot(Path.GetFullPath(destinationRoot));
            if (string.IsNullOrWhiteSpace(driveRoot)) throw new UpdateSecurityException("설치 드라이브 정보를 확인할 수 없습니다.");
            var drive = new DriveInfo(driveRoot);
            long required = checked(bytes + Math.Max(512L * 1024 * 1024, bytes / 10));
            if (drive.AvailableFreeSpace < required) throw new UpdateSecurityException("업데이트를 안전하게 적용할 디스크 공간이 부족합니다.");
        }

        /// <summary>
        /// Walks upward from the target's parent while still strictly below the root, rejecting any
        /// existing reparse point. Directories not yet created are skipped.
        /// </summary>
        private static void EnsureNoReparsePointInPath(string root, string target)
        {
            string? current = Path.GetDirectoryName(target); string rootFull = Path.GetFullPath(root);
            while (current != null && IsUnderRoot(rootFull, current))
            {
                if (Directory.Exists(current)) RejectReparsePoint(current);
                if (string.Equals(Path.GetFullPath(current), rootFull, StringComparison.OrdinalIgnoreCase)) break;
                current = Path.GetDirectoryName(current);
            }
        }
        private static void RejectReparsePoint(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new UpdateSecurityException("재분석 지점은 업데이트 경로로 사용할 수 없습니다: " + path);
        }
    }

    /// <summary>
    /// Calls the handler synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context.
    /// </summary>
    public sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
