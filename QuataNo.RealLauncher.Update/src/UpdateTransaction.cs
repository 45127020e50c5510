/*
 * Swaps an install directory's top-level contents for a staged set, keeping a journal so an
 * interrupted swap can be undone. Apply first recovers any earlier journal. It moves every
 * non-excluded entry into the backup root, then moves staged entries in, writing phase "backingUp"
 * and then "installing" to .update/transaction.json before each stage. RecoverIncomplete uses that
 * journal to move staged names out to a failed folder and restore backed-up entries, and Rollback
 * does the same swap in reverse for a finished update. Staging and backup roots must lie under the
 * install root's .update folder, which is never moved.
 */
using System.Text.Json;

namespace QuataNo.RealLauncher.Update;

public sealed class UpdateTransaction
{
    /// <summary>
    /// .update holds the journal, staging, backup and failed folders, so it must stay in place;
    /// names match case-insensitively.
    /// </summary>
    private static readonly HashSet<string> ExcludedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".update",
        "RealLauncher.Setup.exe",
    };

    /// <summary>
    /// All name lists hold single top-level entry names, which ValidateJournal enforces before
    /// recovery acts on them.
    /// </summary>
    private sealed record TransactionJournal(
        string Phase,
        string InstallRoot,
        string StagingRoot,
        string BackupRoot,
        string[] BackupNames,
        string[] StagingNames);

    public void Apply(string installRoot, string stagingRoot, string backupRoot)
    {
        ValidateRoots(installRoot, stagingRoot, backupRoot);
        // An earlier interrupted swap is undone first, so the backup never captures a half-swapped
        // install root.
        RecoverIncomplete(installRoot);
        Directory.CreateDirectory(backupRoot);

        // RecoverIncomplete only validates BackupNames; restoring works by listing the backup root
        // itself.
        var backupNames = Directory.EnumerateFileSystemEntries(installRoot)
            .Select(Path.GetFileName)
            .Where(name => name != null && !ExcludedNames.Contains(name!))
            .Cast<string>()
            .ToArray();
        // Recovery uses these names to tell which install-root entries came from staging.
        var stagingNames = Directory.EnumerateFileSystemEntries(stagingRoot)
            .Select(Path.GetFileName)
            .Where(name => name != null)
            .Cast<string>()
            .ToArray();

        var journal = new TransactionJournal(
            "backingUp",
            installRoot,
            stagingRoot,
            backupRoot,
            backupNames,
            stagingNames);
        // The journal is written before the first move, so a crash at any point during backup
        // leaves a record to recover from.
        WriteJournal(journal);

        try
        {
            // MoveEntry throws if the backup root already holds an entry of the same name, which
            // leads to the recovery below.
            foreach (var entry in Directory.EnumerateFileSystemEntries(installRoot))
            {
                var name = Path.GetFileName(entry);
                if (!ExcludedNames.Contains(name))
                {
                    MoveEntry(entry, Path.Combine(backupRoot, name));
                }
            }

            // The phase changes only after every backup move has succeeded; in "installing",
            // recovery also removes staged names.
            WriteJournal(journal with { Phase = "installing" });
            foreach (var entry in Directory.EnumerateFileSystemEntries(stagingRoot))
            {
                MoveEntry(entry, Path.Combine(installRoot, Path.GetFileName(entry)));
            }

            // Deleting the journal commits the swap; the backup root is kept for Rollback.
            DeleteJournal(installRoot);
        }
        catch
        {
            // Recovery works from the journal on disk; if recovery itself throws, that exception
            // replaces the original one.
            RecoverIncomplete(installRoot);
            throw;
        }
    }

    public void Rollback(string installRoot, string backupRoot)
    {
        ValidateBackupRoot(installRoot, backupRoot);
        // Without a backup there is nothing to restore, so the method returns with nothing moved.
        if (!Directory.Exists(backupRoot))
        {
            return;
        }

        // The timestamp plus a GUID keeps each failed folder unique, so repeated rollbacks never
        // hit MoveEntry's existing-destination check.
        var failedRoot = Path.Combine(
            installRoot,
            ".update",
            "failed",
            $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(failedRoot);

        // Every non-excluded entry is displaced, including files the update did not install.
        foreach (var entry in Directory.EnumerateFileSystemEntries(installRoot))
        {
            var name = Path.GetFileName(entry);
            if (!ExcludedNames.Contains(name))
            {
                MoveEntry(entry, Path.Combine(failedRoot, name));
            }
        }

        foreach (var entry in Directory.EnumerateFileSystemEntries(backupRoot))
        {
            MoveEntry(entry, Path.Combine(installRoot, Path.GetFileName(entry)));
        }

        DeleteJournal(installRoot);
    }

    public void RecoverIncomplete(string installRoot)
    {
        var journalPath = JournalPath(installRoot);
        // No journal means no interrupted transaction, so there is nothing to do.
        if (!File.Exists(journalPath))
        {
            return;
        }

        TransactionJournal journal;
        try
        {
            // A corrupt or null journal throws and stays on disk, so Apply, which calls this
            // first, refuses to start until it is dealt with.
            journal = JsonSerializer.Deserialize<TransactionJournal>(
                File.ReadAllText(journalPath),
                JsonDefaults.Options) ?? throw new UpdateSecurityException("업데이트 복구 상태를 읽을 수 없습니다.");
        }
        catch (JsonException exception)
        {
            throw new UpdateSecurityException("업데이트 복구 상태가 손상되었습니다.", exception);
        }

        // Journal paths drive file moves, so they are re-checked against the install root before
        // use.
        ValidateJournal(installRoot, journal);

        // In "backingUp" nothing from staging has reached the install root yet, so only the
        // restore below is needed.
        if (journal.Phase == "installing")
        {
            var failedRoot = Path.Combine(
                installRoot,
                ".update",
                "failed",
                $"recovery-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(failedRoot);

            // If the names were ["app.exe","data"] and the crash came after moving only app.exe,
            // data is absent here and skipped.
            foreach (var name in journal.StagingNames)
            {
                var source = Path.Combine(installRoot, name);
                if (File.Exists(source) || Directory.Exists(source))
                {
                    MoveEntry(source, Path.Combine(failedRoot, name));
                }
            }
        }

        // An entry is restored only where its name is free. After a crash that backed up a.dll but
        // not b.dll, a.dll returns and b.dll stays where it was.
        if (Directory.Exists(journal.BackupRoot))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(journal.BackupRoot))
            {
                var destination = Path.Combine(installRoot, Path.GetFileName(entry));
                if (!File.Exists(destination) && !Directory.Exists(destination))
                {
                    MoveEntry(entry, destination);
                }
            }
        }

        DeleteJournal(installRoot);
    }

    private static void ValidateJournal(string installRoot, TransactionJournal journal)
    {
        var fullInstallRoot = Path.GetFullPath(installRoot);
        var updateRoot = Path.Combine(fullInstallRoot, ".update");
        // Both sides are resolved to full paths and compared case-insensitively, and backup and
        // staging must lie under .update.
        var validRoots = string.Equals(
            Path.GetFullPath(journal.InstallRoot),
            fullInstallRoot,
            StringComparison.OrdinalIgnoreCase)
            && FileSystemSafety.IsUnderRoot(updateRoot, journal.BackupRoot)
            && FileSystemSafety.IsUnderRoot(updateRoot, journal.StagingRoot);
        var validPhase = journal.Phase is "backingUp" or "installing";
        if (!validRoots || !validPhase)
        {
            throw new UpdateSecurityException("업데이트 복구 상태의 경로 또는 단계가 안전하지 않습니다.");
        }

        // Each name must be one path component; "sub/x" yields "x" from GetFileName, differs and
        // is rejected.
        foreach (var name in journal.BackupNames.Concat(journal.StagingNames))
        {
            FileSystemSafety.ValidateRelativePath(name);
            if (!string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
            {
                throw new UpdateSecurityException("업데이트 복구 상태에 잘못된 파일 이름이 있습니다.");
            }
        }
    }

    private static void ValidateRoots(string installRoot, string stagingRoot, string backupRoot)
    {
        var fullInstallRoot = Path.GetFullPath(installRoot);
        var updateRoot = Path.Combine(fullInstallRoot, ".update");
        var fullStagingRoot = Path.GetFullPath(stagingRoot);
        var fullBackupRoot = Path.GetFullPath(backupRoot);

        // The install and staging roots must already exist, while the backup root is created
        // later; staging and backup must also be different folders.
        if (!Directory.Exists(fullInstallRoot)
            || !Directory.Exists(fullStagingRoot)
            || !FileSystemSafety.IsUnderRoot(updateRoot, fullStagingRoot)
            || !FileSystemSafety.IsUnderRoot(updateRoot, fullBackupRoot)
            || string.Equals(fullStagingRoot, fullBackupRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateSecurityException("업데이트 적용 경로가 안전하지 않습니다.");
        }
    }

    private static void ValidateBackupRoot(string installRoot, string backupRoot)
    {
        var fullInstallRoot = Path.GetFullPath(installRoot);
        if (!Directory.Exists(fullInstallRoot)
            || !FileSystemSafety.IsUnderRoot(Path.Combine(fullInstallRoot, ".update"), backupRoot))
        {
            throw new UpdateSecurityException("업데이트 백업 경로가 안전하지 않습니다.");
        }
    }

    private static void MoveEntry(string source, string destination)
    {
        // Refusing to overwrite keeps both copies intact, which the backup, install and restore
        // steps rely on.
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            throw new IOException($"업데이트 대상이 이미 존재합니다: {destination}");
        }

        var destinationParent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(destinationParent);

        // Locked or denied moves are retried: attempts 0 to 38 sleep 250 ms each, about 9.75 s in
        // all, and the 40th failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (Directory.Exists(source))
                {
                    Directory.Move(source, destination);
                }
                else
                {
                    File.Move(source, destination);
                }

                return;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                && attempt < 39)
            {
                Thread.Sleep(250);
            }
        }
    }

    private static string JournalPath(string installRoot) =>
        Path.Combine(installRoot, ".update", "transaction.json");

    private static void WriteJournal(TransactionJournal journal)
    {
        // The path comes from the journal's own InstallRoot, and the .update folder is created if
        // needed.
        var path = JournalPath(journal.InstallRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        // The temp-then-move write replaces the journal by a move instead of rewriting it in
        // place.
        File.WriteAllText(temporary, JsonSerializer.Serialize(journal, JsonDefaults.Options));
        File.Move(temporary, path, overwrite: true);
    }

    private static void DeleteJournal(string installRoot)
    {
        var path = JournalPath(installRoot);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
