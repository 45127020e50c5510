/*
 * Installs, launches and uninstalls the launcher for the current user from a zip embedded in this
 * setup executable. Installation extracts the payload into a fresh staging folder, checks it,
 * moves any existing install aside as a backup, and swaps the staging folder in. It then copies
 * this setup executable into the install, creates shortcuts and writes the per-user uninstall
 * registry entry, restoring the backup if any of those steps fails. Uninstalling runs in two
 * stages: a temporary copy of this executable is started as a worker, which removes processes,
 * shortcuts, the registry entry and the install folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;
using QuataNo.RealLauncher.Shared;

namespace QuataNo.RealLauncher.Setup;

internal static class InstallerEngine
{
    /// <summary>
    /// Used as the uninstall display name, the launcher shortcut description and every message box
    /// title.
    /// </summary>
    private const string ProductName = "bravara 런처";
    private const string Publisher = "QuataNo, Inc.";
    /// <summary>
    /// Lives under HKCU, so both writing and deleting it need no elevation; install creates it and
    /// the uninstall worker deletes the whole tree.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RealLauncher";
    private const string ShortcutName = "bravara 런처.lnk";
    private const string UninstallShortcutName = "bravara 런처 제거.lnk";
    private const string PayloadResourceName = "RealLauncher.Setup.Payload.zip";

    /// <summary>
    /// Install and the uninstall worker both resolve this path, and the worker refuses to delete
    /// any other root.
    /// </summary>
    public static string DefaultInstallRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuataNo",
        "Launcher");

    public static string LauncherPath(string installRoot) => Path.Combine(installRoot, "RealLauncher.Bootstrapper.exe");

    public static async Task InstallAsync(bool createDesktopShortcut, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        var installRoot = Path.GetFullPath(DefaultInstallRoot);
        // Staging and backup folders are created as siblings of the install root so every
        // Directory.Move below stays on one volume, where Directory.Move can work.
        var parent = Directory.GetParent(installRoot)?.FullName
            ?? throw new InvalidOperationException("설치 경로를 확인할 수 없습니다.");
        Directory.CreateDirectory(parent);

        // The "N" format gives 32 hex digits with no dashes, so each run gets folder names that do
        // not collide with leftovers from earlier runs.
        var stagingRoot = Path.Combine(parent, ".RealLauncher-install-" + Guid.NewGuid().ToString("N"));
        var backupRoot = Path.Combine(parent, ".RealLauncher-backup-" + Guid.NewGuid().ToString("N"));
        try
        {
            progress.Report(new InstallProgress(5, "설치 파일을 준비하고 있습니다."));
            StopInstalledProcesses(installRoot);
            Directory.CreateDirectory(stagingRoot);
            await ExtractPayloadAsync(stagingRoot, progress, cancellationToken);
            // Validation runs before the existing install is touched, so a bad payload leaves the
            // old install in place.
            ValidatePayload(stagingRoot);

            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new InstallProgress(78, "기존 설치본을 안전하게 교체하고 있습니다."));
            // The old install is moved rather than deleted so the catch below can put it back.
            if (Directory.Exists(installRoot)) Directory.Move(installRoot, backupRoot);
            try
            {
                Directory.Move(stagingRoot, installRoot);
                // The running setup executable is copied in because both the uninstall shortcut
                // and the UninstallString point to RealLauncher.Setup.exe inside the install root.
                File.Copy(
                    Environment.ProcessPath ?? throw new InvalidOperationException("설치 프로그램 경로를 확인할 수 없습니다."),
                    Path.Combine(installRoot, "RealLauncher.Setup.exe"),
                    overwrite: true);
                progress.Report(new InstallProgress(88, "바로가기와 제거 정보를 등록하고 있습니다."));
                CreateShortcuts(installRoot, createDesktopShortcut);
                RegisterUninstaller(installRoot);
            }
            catch
            {
                // Rollback deletes the partly placed new install and restores the backup; with no
                // earlier install there is no backup, and only the delete happens.
                if (Directory.Exists(installRoot)) Directory.Delete(installRoot, recursive: true);
                if (Directory.Exists(backupRoot)) Directory.Move(backupRoot, installRoot);
                throw;
            }
            if (Directory.Exists(backupRoot)) Directory.Delete(backupRoot, recursive: true);
            progress.Report(new InstallProgress(100, "설치가 완료되었습니다."));
        }
        finally
        {
            // After a successful swap the staging folder no longer exists, so this only cleans up
            // when a step before the swap failed or was cancelled.
            if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, recursive: true);
        }
    }

    public static void Launch()
    {
        var path = LauncherPath(DefaultInstallRoot);
        if (!File.Exists(path)) throw new FileNotFoundException("설치된 런처를 찾을 수 없습니다.", path);
        // Shell execution starts the bootstrapper from the install root as its working directory.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = DefaultInstallRoot });
    }

    public static void BeginUninstall(bool deleteUserData)
    {
        // A fresh name in the temp folder lets the worker delete the install root, including
        // RealLauncher.Setup.exe, which may be the file this process runs from.
        var workerPath = Path.Combine(Path.GetTempPath(), "RealLauncher-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Environment.ProcessPath ?? throw new InvalidOperationException("제거 프로그램 경로를 확인할 수 없습니다."), workerPath, overwrite: false);
        Process.Start(new ProcessStartInfo(workerPath)
        {
            UseShellExecute = false,
            Arguments = "--uninstall-worker \"" + DefaultInstallRoot + "\"" + (deleteUserData ? " --delete-data" : string.Empty),
            WorkingDirectory = Path.GetTempPath(),
        });
    }

    public static async Task UninstallWorkerAsync(string requestedRoot, bool deleteUserData)
    {
        // The copy that started this worker does not wait for it, so the worker pauses about 0.9 s
        // before touching any files.
        await Task.Delay(900);
        var installRoot = Path.GetFullPath(requestedRoot);
        var expectedRoot = Path.GetFullPath(DefaultInstallRoot);
        // Trailing separators are trimmed and case is ignored, so "C:\X\Launcher\" matches
        // "c:\x\launcher"; any other root ends the worker before the recursive delete.
        if (!string.Equals(installRoot.TrimEnd(Path.DirectorySeparatorChar), expectedRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.Forms.MessageBox.Show("안전하지 않은 제거 경로가 감지되어 작업을 중단했습니다.", ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }
        // These three steps sit outside the try, so an exception here ends the worker without the
        // error message below.
        StopInstalledProcesses(installRoot);
        RemoveShortcuts();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        try
        {
            if (Directory.Exists(installRoot)) Directory.Delete(installRoot, recursive: true);
            // User data is deleted only after the install folder is gone; if that delete throws,
            // user data stays and the error message is shown.
            if (deleteUserData) LauncherDataPaths.DeleteAllKnownData();
            System.Windows.Forms.MessageBox.Show("bravara 런처가 제거되었습니다.", ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show("일부 파일을 제거하지 못했습니다.\n" + ex.Message, ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    private static async Task ExtractPayloadAsync(string stagingRoot, IProgress<InstallProgress> progress, CancellationToken cancellationToken)
    {
        await using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResourceName)
            ?? throw new InvalidOperationException("설치 데이터가 포함되어 있지 않습니다.");
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        // Entries with an empty Name are folder entries; they are skipped because folders are
        // created from each file's own path.
        var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToArray();
        // The trailing separator stops a sibling such as "stagingX" from passing the prefix test
        // meant for "staging".
        var stagingPrefix = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        for (var index = 0; index < entries.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = entries[index];
            var destination = Path.GetFullPath(Path.Combine(stagingRoot, entry.FullName));
            // An entry whose path resolves outside the staging folder, for example through "..",
            // aborts the whole extraction.
            if (!destination.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("설치 패키지에 안전하지 않은 경로가 있습니다.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("설치 경로가 올바르지 않습니다."));
            await using var source = entry.Open();
            // CreateNew throws if the file already exists, so two entries with the same path fail
            // the install instead of overwriting each other.
            await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
            await source.CopyToAsync(target, cancellationToken);
            // Maps progress onto 8–73: with 10 entries, after the 5th it is 8 + Math.Round(32.5) =
            // 8 + 32 = 40 (round half to even), and the last entry gives 73, below the 78 reported
            // next.
            var copied = 8 + (int)Math.Round((index + 1d) / entries.Length * 65d);
            progress.Report(new InstallProgress(copied, "런처 파일을 설치하고 있습니다."));
        }
    }

    private static void ValidatePayload(string stagingRoot)
    {
        var requiredFiles = new[]
        {
            Path.Combine(stagingRoot, "RealLauncher.Bootstrapper.exe"),
            Path.Combine(stagingRoot, "RealLauncher.Updater.exe"),
            Path.Combine(stagingRoot, "update-settings.json"),
            Path.Combine(stagingRoot, "version.json"),
            Path.Combine(stagingRoot, "app", "QuataNoLauncher.exe"),
        };
        // Only the first missing file is named in the error, even when several are absent.
        var missing = requiredFiles.FirstOrDefault(path => !File.Exists(path));
        if (missing is not null) throw new InvalidDataException("설치 패키지에 필수 파일이 없습니다: " + Path.GetFileName(missing));
    }

    private static void CreateShortcuts(string installRoot, bool createDesktopShortcut)
    {
        var startMenuDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "QuataNo");
        Directory.CreateDirectory(startMenuDirectory);
        // The launcher shortcut targets the bootstrapper but takes icon index 0 from the app
        // executable.
        CreateShortcut(
            Path.Combine(startMenuDirectory, ShortcutName),
            LauncherPath(installRoot),
            installRoot,
            ProductName,
            Path.Combine(installRoot, "app", "QuataNoLauncher.exe") + ",0");
        // The uninstall shortcut runs the copied setup with --uninstall, the same command written
        // to UninstallString.
        CreateShortcut(
            Path.Combine(startMenuDirectory, UninstallShortcutName),
            Path.Combine(installRoot, "RealLauncher.Setup.exe"),
            installRoot,
            "bravara 런처 제거",
            Path.Combine(installRoot, "RealLauncher.Setup.exe") + ",0",
            "--uninstall");

        var desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);
        // When the option is off, an existing desktop shortcut is deleted, so reinstalling without
        // it removes one left by an earlier install.
        if (createDesktopShortcut)
        {
            CreateShortcut(
                desktopShortcut,
                LauncherPath(installRoot),
                installRoot,
                ProductName,
                Path.Combine(installRoot, "app", "QuataNoLauncher.exe") + ",0");
        }
        else if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string description, string iconLocation, string arguments = "")
    {
        // Shortcuts are written through the WScript.Shell COM object with late binding; if the
        // ProgID or instance is unavailable, the install fails and is rolled back.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows 바로가기 기능을 사용할 수 없습니다.");
        dynamic shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Windows 바로가기 기능을 시작할 수 없습니다.");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.Description = description;
        shortcut.IconLocation = iconLocation;
        shortcut.Arguments = arguments;
        shortcut.Save();
    }

    private static void RegisterUninstaller(string installRoot)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", ProductName);
        // ToString(3) gives major.minor.build; the literal is used only when the assembly has no
        // version.
        key.SetValue("DisplayVersion", typeof(InstallerEngine).Assembly.GetName().Version?.ToString(3) ?? "0.1.0");
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", installRoot);
        key.SetValue("DisplayIcon", Path.Combine(installRoot, "app", "QuataNoLauncher.exe"));
        key.SetValue("UninstallString", "\"" + Path.Combine(installRoot, "RealLauncher.Setup.exe") + "\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Integer division truncates: 150,000,000 bytes gives 146,484 KB, and the value is clamped
        // to int.MaxValue to fit the DWord.
        var estimatedSizeKb = Directory.EnumerateFiles(installRoot, "*", SearchOption.AllDirectories)
            .Sum(path => new FileInfo(path).Length) / 1024L;
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, estimatedSizeKb), RegistryValueKind.DWord);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.Flush();
        // The value is read back, and a mismatch throws inside InstallAsync's inner try, which
        // triggers the folder rollback there.
        using var verificationKey = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: false);
        if (!string.Equals(verificationKey?.GetValue("InstallLocation") as string, installRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Windows 제거 정보 등록을 확인하지 못했습니다.");
    }

    private static void StopInstalledProcesses(string installRoot)
    {
        // Process names are matched without the .exe extension, as GetProcessesByName expects.
        foreach (var name in new[] { "QuataNoLauncher", "RealLauncher", "RealLauncher.Bootstrapper", "RealLauncher.Updater" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    // Only processes whose executable lies under the install root are stopped;
                    // same-named programs elsewhere are left running.
                    if (path is not null && Path.GetFullPath(path).StartsWith(installRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        LauncherProcessControl.StopOnly(process);
                }
                catch
                {
                    // 보호된 프로세스는 건드리지 않는다.
                }
                finally
                {
                    // Every Process returned by GetProcessesByName is disposed, including ones
                    // that were skipped or that threw.
                    process.Dispose();
                }
            }
        }
    }

    private static void RemoveShortcuts()
    {
        // These are the three paths CreateShortcuts can write; the Start Menu folder itself is
        // left in place.
        foreach (var path in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "QuataNo", ShortcutName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "QuataNo", UninstallShortcutName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName),
        })
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
