/*
 * Loads, checks, saves and publishes the launcher's user settings, kept as indented JSON in a
 * settings.json file, and copies the run-at-startup flag into the current user's Windows Run
 * registry key. The constructor works out the storage folder, may copy in a legacy settings file,
 * loads and normalizes the settings, and merges an older separate AI window placement file. It
 * then applies the startup registration, and clears the flag in memory if the registry denies
 * access. Later changes go through Update or the narrower Try methods. Each of these writes a
 * temporary file, moves it into place and then replaces Current while holding one shared lock.
 * Only Update validates the settings and raises Changed.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using QuataNo.RealLauncher.Shared;

namespace QuataNo.RealLauncher.Application;

public sealed class LauncherSettingsService
{
    /// <summary>
    /// The Run-key value is set and deleted under this one name, so both paths must keep using the
    /// same constant.
    /// </summary>
    private const string StartupValueName = "QuataNo.RealLauncher";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _settingsPath;
    private readonly bool _manageStartupRegistration;
    /// <summary>
    /// Makes the save-then-assign steps of Update and the Try methods run one at a time, so they
    /// never write the same temporary file at once and Current stays in step with the file on disk.
    /// </summary>
    private readonly object _sync = new();

    public LauncherSettingsService(
        string? storageDirectory = null,
        bool migrateLegacyData = true,
        bool manageStartupRegistration = true)
    {
        _manageStartupRegistration = manageStartupRegistration;
        // With no folder given, GetDefaultStorageDirectory supplies one and moves any legacy
        // directories first.
        _settingsPath = Path.Combine(
            storageDirectory ?? GetDefaultStorageDirectory(),
            "settings.json");
        // The legacy copy has to happen before Load, so that a settings file found only in an old
        // directory is the one that gets read.
        if (migrateLegacyData)
        {
            MigrateLegacySettings();
        }

        // Load falls back to defaults when the file is missing, unreadable or invalid.
        Current = Load();
        // This must run after Load, because it only fills in the AI window position when Current
        // lacks it.
        MigrateLegacyAiWindowPlacement();
        if (!_manageStartupRegistration)
        {
            return;
        }

        // The saved flag is applied to the registry on every start. If access is refused, only the
        // in-memory flag is cleared and the file keeps its stored value.
        try
        {
            ApplyStartupRegistration(Current.RunAtWindowsStartup);
        }
        catch (UnauthorizedAccessException)
        {
            Current = Current with { RunAtWindowsStartup = false };
        }
        catch (System.Security.SecurityException)
        {
            Current = Current with { RunAtWindowsStartup = false };
        }
    }

    /// <summary>
    /// Always replaced as a whole new record and never changed in place, so a reader outside the
    /// lock sees either the old settings or the new ones.
    /// </summary>
    public LauncherUserSettings Current { get; private set; }
    public string SettingsPath => _settingsPath;
    /// <summary>
    /// Raised only by Update and Reset, after the lock is released, and it carries the normalized
    /// settings. Window placement saves and hint dismissal do not raise it.
    /// </summary>
    public event Action<LauncherUserSettings>? Changed;

    private static string GetDefaultStorageDirectory()
    {
        LauncherDataPaths.MigrateLegacyDirectories();
        return LauncherDataPaths.CurrentDirectory;
    }

    /// <summary>
    /// Copies the first settings.json found in LauncherDataPaths.LegacyDirectories order, and only
    /// when no current file exists. Copy errors are swallowed, and Load then falls back to
    /// defaults.
    /// </summary>
    private void MigrateLegacySettings()
    {
        if (File.Exists(_settingsPath))
        {
            return;
        }

        var legacyPath = LauncherDataPaths.LegacyDirectories
            .Select(directory => Path.Combine(directory, "settings.json"))
            .FirstOrDefault(File.Exists);
        if (legacyPath is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            File.Copy(legacyPath, _settingsPath, overwrite: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Validation runs before the lock, so an invalid request throws an ArgumentException, or an IO
    /// error from the folder probe, and nothing is changed. Inside the lock the order is registry,
    /// then file, then Current, so an exception from either write leaves Current as it was.
    /// </summary>
    public LauncherUserSettings Update(LauncherUserSettings requested)
    {
        var normalized = ValidateAndNormalize(requested);
        lock (_sync)
        {
            if (_manageStartupRegistration)
            {
                ApplyStartupRegistration(normalized.RunAtWindowsStartup);
            }
            Save(normalized);
            Current = normalized;
        }

        Changed?.Invoke(normalized);
        return normalized;
    }

    public LauncherUserSettings Reset()
    {
        // Going through Update means the defaults are validated, the startup registration follows
        // the default flag, and Changed fires.
        return Update(LauncherUserSettings.Defaults());
    }

    public bool TrySaveAiWindowPlacement(double left, double top)
    {
        return TrySaveWindowPlacement(
            left,
            top,
            settings => settings with
            {
                AiWindowLeft = left,
                AiWindowTop = top
            });
    }

    public bool TrySaveFriendsWindowPlacement(double left, double top)
    {
        return TrySaveWindowPlacement(
            left,
            top,
            settings => settings with
            {
                FriendsWindowLeft = left,
                FriendsWindowTop = top
            });
    }

    /// <summary>
    /// Rejects NaN and infinite coordinates before touching the disk. The apply step runs inside
    /// the lock on the latest Current, so an AI window save and a friends window save made at the
    /// same time never drop each other's fields. No validation or Changed event happens here, and
    /// IO failures return false with Current unchanged.
    /// </summary>
    private bool TrySaveWindowPlacement(
        double left,
        double top,
        Func<LauncherUserSettings, LauncherUserSettings> apply)
    {
        if (!double.IsFinite(left) || !double.IsFinite(top))
        {
            return false;
        }

        try
        {
            lock (_sync)
            {
                var next = apply(Current);
                Save(next);
                Current = next;
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool TryDismissAiAssistantHint()
    {
        // This check outside the lock is only a shortcut. The write below is still made under the
        // lock.
        if (Current.AiAssistantHintDismissed)
        {
            return true;
        }

        try
        {
            lock (_sync)
            {
                var next = Current with { AiAssistantHintDismissed = true };
                Save(next);
                Current = next;
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads an older ai-window-placement.json next to settings.json that holds numeric "left" and
    /// "top" values. They are used only when the settings lack either AI coordinate. The file is
    /// deleted afterwards whether or not its values were used. If reading or parsing throws, the
    /// file stays and is tried again on the next start.
    /// </summary>
    private void MigrateLegacyAiWindowPlacement()
    {
        var path = Path.Combine(
            Path.GetDirectoryName(_settingsPath)!,
            "ai-window-placement.json");
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            if (Current.AiWindowLeft is null || Current.AiWindowTop is null)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var root = document.RootElement;
                if (root.TryGetProperty("left", out var sessionLeft)
                    && root.TryGetProperty("top", out var sessionTop)
                    && sessionLeft.TryGetDouble(out var left)
                    && sessionTop.TryGetDouble(out var top)
                    && double.IsFinite(left)
                    && double.IsFinite(top))
                {
                    Current = Current with
                    {
                        AiWindowLeft = left,
                        AiWindowTop = top
                    };
                    Save(Current);
                }
            }

            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// Skips the install-folder probe, so a saved folder that can't be written right now does not
    /// reset everything. Any ArgumentException from validation, for example a UI scale of 200 in
    /// the file, replaces the whole file's contents with defaults rather than fixing that one
    /// field.
    /// </summary>
    private LauncherUserSettings Load()
    {
        if (!File.Exists(_settingsPath))
        {
            return LauncherUserSettings.Defaults();
        }

        try
        {
            var json = File.ReadAllText(_settingsPath);
            var loaded = JsonSerializer.Deserialize<LauncherUserSettings>(json, JsonOptions);
            return loaded is null ? LauncherUserSettings.Defaults() : ValidateAndNormalize(loaded, probeInstallDirectory: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return LauncherUserSettings.Defaults();
        }
    }

    /// <summary>
    /// Writes to settings.json.tmp and then moves it over the real file, so a failure in the middle
    /// of writing does not leave a half-written settings.json.
    /// </summary>
    private void Save(LauncherUserSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var temporaryPath = _settingsPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }

    /// <summary>
    /// Out-of-range values throw instead of being clamped. For example, MaxConcurrentDownloads of 0
    /// or 5 throws while 4 passes. The result always carries CurrentSchemaVersion, the normalized
    /// email and install path, and window coordinates only as complete finite pairs.
    /// </summary>
    private static LauncherUserSettings ValidateAndNormalize(LauncherUserSettings settings, bool probeInstallDirectory = true)
    {
        var language = settings.Language switch
        {
            LauncherLanguages.KoreanKorea => LauncherLanguages.KoreanKorea,
            LauncherLanguages.EnglishUnitedStates => LauncherLanguages.EnglishUnitedStates,
            LauncherLanguages.JapaneseJapan => LauncherLanguages.JapaneseJapan,
            LauncherLanguages.ChineseSimplified => LauncherLanguages.ChineseSimplified,
            _ => throw new ArgumentException("지원하지 않는 언어입니다.")
        };
        if (settings.UiScalePercent is < 80 or > 150)
        {
            throw new ArgumentException("UI 확대 비율은 80%에서 150% 사이여야 합니다.");
        }
        if (settings.MasterVolumePercent is < 0 or > 100)
        {
            throw new ArgumentException("마스터 볼륨은 0%에서 100% 사이여야 합니다.");
        }
        if (settings.BackgroundMusicVolumePercent is < 0 or > 100)
        {
            throw new ArgumentException("배경 음악 볼륨은 0%에서 100% 사이여야 합니다.");
        }
        if (settings.NotificationSoundVolumePercent is < 0 or > 100)
        {
            throw new ArgumentException("알림음 볼륨은 0%에서 100% 사이여야 합니다.");
        }
        if (settings.DownloadSpeedLimitMbps is < 0 or > 1024)
        {
            throw new ArgumentException("다운로드 속도 제한 값이 허용 범위를 벗어났습니다.");
        }
        if (settings.MaxConcurrentDownloads is < 1 or > 4)
        {
            throw new ArgumentException("동시 다운로드 개수는 1개에서 4개 사이여야 합니다.");
        }

        var installDirectory = ValidateInstallDirectory(settings.DefaultInstallDirectory, probeInstallDirectory);
        // Pair rule: a Left of 10 with a null Top makes both null, so a half position is never
        // kept.
        var hasAiWindowPlacement = settings.AiWindowLeft is { } aiLeft
            && settings.AiWindowTop is { } aiTop
            && double.IsFinite(aiLeft)
            && double.IsFinite(aiTop);
        var hasFriendsWindowPlacement = settings.FriendsWindowLeft is { } friendsLeft
            && settings.FriendsWindowTop is { } friendsTop
            && double.IsFinite(friendsLeft)
            && double.IsFinite(friendsTop);
        return settings with
        {
            SchemaVersion = LauncherUserSettings.CurrentSchemaVersion,
            Language = language,
            LastLoginEmail = NormalizeLastLoginEmail(settings.LastLoginEmail),
            DefaultInstallDirectory = installDirectory,
            AiWindowLeft = hasAiWindowPlacement ? settings.AiWindowLeft : null,
            AiWindowTop = hasAiWindowPlacement ? settings.AiWindowTop : null,
            FriendsWindowLeft = hasFriendsWindowPlacement ? settings.FriendsWindowLeft : null,
            FriendsWindowTop = hasFriendsWindowPlacement ? settings.FriendsWindowTop : null
        };
    }

    private static string NormalizeLastLoginEmail(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized.Length is >= 3 and <= 254
            && normalized.Contains('@', StringComparison.Ordinal)
                ? normalized
                : string.Empty;
    }

    /// <summary>
    /// Has side effects: creates the directory and writes and deletes a probe file to prove the
    /// folder is writable. IO errors pass up to the caller. Load skips the probe, so a saved folder
    /// on a drive that is not connected at start keeps the other settings.
    /// </summary>
    public static string ValidateInstallDirectory(string? value, bool probeWritable = true)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("게임 설치 위치를 선택해 주세요.");
        }

        // Environment variables are expanded and the path is made absolute, so a relative path is
        // resolved against the process's current directory.
        var expanded = Environment.ExpandEnvironmentVariables(value.Trim());
        var normalized = Path.GetFullPath(expanded);
        var normalizedRoot = Path.GetPathRoot(normalized);
        // After trimming separators, "C:\" equals its own root (compared without regard to case)
        // and is refused, while "C:\Games" is accepted.
        if (string.IsNullOrWhiteSpace(normalizedRoot)
            || string.Equals(
                normalized.TrimEnd(Path.DirectorySeparatorChar),
                normalizedRoot.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("드라이브 루트는 게임 설치 위치로 사용할 수 없습니다.");
        }

        // Even when the probe is skipped, the result is trimmed the same way as a probed path.
        if (!probeWritable)
        {
            return normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        // The probe file gets a random GUID name so it cannot clash with existing files. The
        // finally block removes it even if the write fails, and the exception still reaches the
        // caller.
        Directory.CreateDirectory(normalized);
        var writeTestPath = Path.Combine(
            normalized,
            $".welvenia-write-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(writeTestPath, "write-test");
        }
        finally
        {
            if (File.Exists(writeTestPath))
            {
                File.Delete(writeTestPath);
            }
        }

        return normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Does nothing when not on Windows. Enabling stores the quoted executable path followed by
    /// --startup, so a path with spaces stays one argument. Disabling deletes the value and does
    /// not fail if it is already gone.
    /// </summary>
    private static void ApplyStartupRegistration(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            writable: true)!;
        if (enabled)
        {
            var executablePath = FindStartupExecutable();
            key.SetValue(
                StartupValueName,
                $"\"{executablePath}\" --startup",
                RegistryValueKind.String);
            return;
        }

        key.DeleteValue(StartupValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Prefers RealLauncher.Bootstrapper.exe next to the running executable, then one in the parent
    /// folder, and otherwise uses the process path itself. For example, when running from X\app, a
    /// bootstrapper at X gives X\RealLauncher.Bootstrapper.exe.
    /// </summary>
    private static string FindStartupExecutable()
    {
        // When ProcessPath is null, a fixed executable name in the app base directory is used
        // instead.
        var fallback = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "WelveNia.exe");

        var currentDirectory = Path.GetDirectoryName(fallback)!;
        var localBootstrapper = Path.Combine(currentDirectory, "RealLauncher.Bootstrapper.exe");
        if (File.Exists(localBootstrapper))
        {
            return localBootstrapper;
        }

        var installRoot = Directory.GetParent(currentDirectory)?.FullName;
        if (installRoot is not null)
        {
            var parentBootstrapper = Path.Combine(installRoot, "RealLauncher.Bootstrapper.exe");
            if (File.Exists(parentBootstrapper))
            {
                return parentBootstrapper;
            }
        }

        return fallback;
    }
}
