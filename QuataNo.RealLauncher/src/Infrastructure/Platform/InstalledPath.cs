/*
 * Turns a path into its final on-disk form through Windows file handles, and checks that a
 * relative executable path stays inside an install root. ResolveUnderRoot refuses rooted or
 * colon-bearing input, normalizes the path and checks containment, requires the file to exist,
 * then resolves both root and file through Resolve and checks containment again. That second check
 * works on the fully resolved paths, so a link inside the root that leads elsewhere fails.
 * RequireWithin throws unless the relative path from root stays beneath it.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuataNo.RealLauncher.Infrastructure.Platform;

public static class InstalledPath {
    private const uint OpenExisting = 3;
    /// <summary>
    /// Lets CreateFileW open a directory as well as a file, which ResolveUnderRoot needs when it
    /// resolves the root.
    /// </summary>
    private const uint FileFlagBackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint size, uint flags);

    public static string Resolve(string path) {
        using SafeFileHandle handle = CreateFileW(
            Path.GetFullPath(path), 0, (uint)(FileShare.ReadWrite | FileShare.Delete), nint.Zero, OpenExisting,
            FileFlagBackupSemantics, nint.Zero);
        if (handle.IsInvalid) {
            throw new IOException("설치 경로를 확인할 수 없습니다.", new Win32Exception(Marshal.GetLastWin32Error()));
        }

        var value = new StringBuilder(32_768);
        uint length = GetFinalPathNameByHandleW(handle, value, (uint)value.Capacity, 0);
        // Zero means the call failed; a value at or above the buffer size means the path did not
        // fit.
        if (length is 0 or >= 32_768) {
            throw new IOException("설치 경로를 해석하지 못했습니다.");
        }

        string result = value.ToString();
        // Strips the extended-length prefix, so \\?\C:\Games\a.exe becomes C:\Games\a.exe and
        // \\?\UNC\srv\share\a.exe becomes \\srv\share\a.exe.
        return result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + result[8..] :
            result.StartsWith(@"\\?\", StringComparison.Ordinal) ? result[4..] : result;
    }

    public static string ResolveUnderRoot(string root, string relative) {
        // Any colon is refused, wherever it appears in the name.
        if (Path.IsPathRooted(relative) || relative.Contains(':')) {
            throw new InvalidDataException("상대 설치 경로가 필요합니다.");
        }

        string fullRoot = Path.GetFullPath(root);
        string full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        RequireWithin(fullRoot, full);
        if (!File.Exists(full)) {
            throw new FileNotFoundException("게임 실행 파일을 찾을 수 없습니다.");
        }

        string actual = Resolve(full);
        RequireWithin(Resolve(fullRoot), actual);
        return actual;
    }

    public static void RequireWithin(string root, string path) {
        string relative = Path.GetRelativePath(root, path);
        // With root C:\Games, C:\Other\a.exe gives ..\Other\a.exe and is rejected; a path on
        // another drive comes back rooted and is rejected too.
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) {
            throw new InvalidDataException("실행 파일이 확인된 설치 경로 밖에 있습니다.");
        }
    }
}
