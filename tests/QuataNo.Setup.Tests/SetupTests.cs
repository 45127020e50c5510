/*
 * Runs the Setup's InstallerEngine inside the test process: it installs into the default root,
 * checks the copied files, the desktop shortcut and the uninstall registry values, reinstalls, and
 * then runs the removal worker and reads the message box the worker ends in. All tests share one
 * home folder, which TemporaryHome empties once on first use, so anything one test leaves there is
 * seen by the next. RunWorker and SynchronousProgress let a plain test thread observe the
 * asynchronous engine.
 */
using Microsoft.Win32;
using QuataNo.RealLauncher.Setup;

namespace QuataNo.Setup.Tests;

/// <summary>
/// The Setup's engine in this test process, under the temporary home that test.runsettings sets.
/// </summary>
public sealed class SetupTests
{
    /// <summary>
    /// The per-user uninstall entry that the install writes and the removal worker deletes, opened
    /// relative to Registry.CurrentUser.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RealLauncher";
    /// <summary>
    /// Reading TemporaryHome.Path runs its Create once per process, so the home is wiped only
    /// before the first test that touches it, never between tests.
    /// </summary>
    private static readonly string Home = TemporaryHome.Path;

    [Fact]
    public async Task InstallThenRemovalWorkerRemovesEverything()
    {
        var root = InstallerEngine.DefaultInstallRoot;
        var desktopShortcut = Path.Combine(Home, "Desktop", "bravara 런처.lnk");
        // SynchronousProgress runs the callback inside Report. With Progress<T> the reports would
        // be posted elsewhere, and the last one could still be pending when the check for 100
        // runs.
        var reports = new List<int>();
        await InstallerEngine.InstallAsync(true, new SynchronousProgress(value => reports.Add(value.Percent)), CancellationToken.None);

        // Guards every later delete: the install root must lie inside the temporary home.
        Assert.StartsWith(Home, root);
        Assert.Equal(100, reports.Last());
        foreach (var file in new[] { "RealLauncher.Bootstrapper.exe", "RealLauncher.Updater.exe", "update-settings.json", "version.json", "app/QuataNoLauncher.exe", "RealLauncher.Setup.exe" })
            Assert.True(File.Exists(Path.Combine(root, file)), file);
        // The shortcut is read as text, so this check relies on the Target=path line that the
        // shortcut writer emits.
        Assert.Contains("Target=" + Path.Combine(root, "RealLauncher.Bootstrapper.exe"), File.ReadAllText(desktopShortcut));
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal(root, key.GetValue("InstallLocation"));
            Assert.Equal("QuataNo, Inc.", key.GetValue("Publisher"));
            Assert.Equal("\"" + Path.Combine(root, "RealLauncher.Setup.exe") + "\" --uninstall", key.GetValue("UninstallString"));
            // GetValue returns object, so this passes only if NoModify was stored as an int; a
            // string "1" or a long 1 does not equal the int 1.
            Assert.Equal(1, key.GetValue("NoModify"));
        }

        // Installing again without the desktop box replaces the copy and drops the old shortcut.
        File.WriteAllText(Path.Combine(root, "stale.txt"), "old");
        await InstallerEngine.InstallAsync(false, new SynchronousProgress(_ => { }), CancellationToken.None);
        Assert.False(File.Exists(Path.Combine(root, "stale.txt")));
        Assert.False(File.Exists(desktopShortcut));

        // The per-user data folder is created empty so that deleteData: true has something to
        // remove.
        var userData = Path.Combine(Home, ".local", "share", "QuataNo", "LauncherData");
        Directory.CreateDirectory(userData);
        var message = RunWorker(root, deleteData: true);
        Assert.Contains("제거되었습니다", message);
        Assert.False(Directory.Exists(root));
        Assert.False(Directory.Exists(userData));
        // OpenSubKey gives null for a missing key, so this proves the worker deleted the uninstall
        // entry.
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    [Fact]
    public void WorkerRefusesAnotherRootAndRemovesNothing()
    {
        // A folder outside the install root: the worker must answer with its unsafe-path message
        // and leave keep.txt in place.
        var other = Path.Combine(Home, "elsewhere");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "keep.txt"), "keep");
        Assert.Contains("안전하지 않은 제거 경로", RunWorker(other, deleteData: true));
        Assert.True(File.Exists(Path.Combine(other, "keep.txt")));
    }

    [Fact]
    public async Task FailedInstallRollsBackToTheOldCopy()
    {
        await InstallerEngine.InstallAsync(false, new SynchronousProgress(_ => { }), CancellationToken.None);
        var root = InstallerEngine.DefaultInstallRoot;
        // Only the first copy has this marker, so it is still there only if the failed second
        // install rolled back.
        File.WriteAllText(Path.Combine(root, "marker.txt"), "old copy");
        // The desktop folder missing makes the shortcut step fail after the swap.
        var desktop = Path.Combine(Home, "Desktop");
        Directory.Delete(desktop, true);
        try
        {
            // ThrowsAnyAsync accepts any IOException subclass, so the exact type that the missing
            // folder causes does not matter.
            await Assert.ThrowsAnyAsync<IOException>(() => InstallerEngine.InstallAsync(true, new SynchronousProgress(_ => { }), CancellationToken.None));
        }
        finally
        {
            // Restored even when the assertion fails, since the other tests share this home and
            // one of them installs a desktop shortcut.
            Directory.CreateDirectory(desktop);
        }
        Assert.Equal("old copy", File.ReadAllText(Path.Combine(root, "marker.txt")));
    }

    /// <summary>
    /// Runs the worker as Program.Main does and closes the message box it ends in, answering its
    /// text.
    /// </summary>
    private static string RunWorker(string root, bool deleteData)
    {
        // The worker runs on a pool thread and blocks there until its message box is closed; this
        // thread polls for that box every 50 ms for up to 30 seconds.
        var worker = Task.Run(() => InstallerEngine.UninstallWorkerAsync(root, deleteData).GetAwaiter().GetResult());
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            // The first open form is taken as the worker's box, so no other form may be open while
            // the worker runs.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault();
            if (box is not null)
            {
                // Mono's message box keeps its text in a private field of its own.
                var text = string.Join("\n", box.GetType()
                    .GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(field => field.FieldType == typeof(string))
                    .Select(field => field.GetValue(box) as string));
                // BeginInvoke queues Close on the box's own UI thread instead of closing it from
                // this thread, and does not wait for it.
                box.BeginInvoke(new Action(box.Close));
                // Once the box is closed, the worker must finish within 10 seconds or the test
                // fails.
                Assert.True(worker.Wait(10000));
                return text;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("The worker showed no message box.");
    }

    private sealed class SynchronousProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }
}

internal static class TemporaryHome
{
    public static readonly string Path = Create();

    /// <summary>
    /// The home that test.runsettings gives the test host, emptied for this run.
    /// </summary>
    private static string Create()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        // Refuses to go on unless HOME is the test home, so the recursive delete below cannot wipe
        // a real home when test.runsettings is not applied.
        Assert.EndsWith("quatano-setup-tests-home", home);
        if (Directory.Exists(home)) Directory.Delete(home, true);
        // Desktop is created up front because the desktop shortcut step needs the folder to exist.
        Directory.CreateDirectory(System.IO.Path.Combine(home, "Desktop"));
        return home;
    }
}
