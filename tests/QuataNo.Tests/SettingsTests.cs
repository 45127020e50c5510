/*
 * Tests for LauncherSettingsService: normalising and saving updates, refusing each out-of-range
 * value with its own message, keeping saved values when the install folder can't be reached, and
 * migrating legacy settings. The Service helper turns off legacy migration and startup
 * registration so that most tests touch only their temp folder. The collection attribute runs
 * these tests one at a time with SharedDataTests, which deletes the legacy folder that the
 * migration test writes into.
 */
using QuataNo.RealLauncher.Application;
using QuataNo.RealLauncher.Shared;

namespace QuataNo.Tests;

/// <summary>Reads the launcher's legacy data folder, which the shared data tests delete.</summary>
[Collection("launcher data")]
public sealed class SettingsTests
{
    private static LauncherSettingsService Service(string folder) => new(folder, migrateLegacyData: false, manageStartupRegistration: false);

    [Fact]
    public void UpdateNormalisesSavesAndRaisesChangedThenResetRestoresDefaults()
    {
        var folder = Directory.CreateTempSubdirectory("settings-").FullName;
        var install = Path.Combine(folder, "Games");
        var service = Service(folder);
        LauncherUserSettings? raised = null;
        service.Changed += settings => raised = settings;
        // The email is expected back trimmed and lower-cased and the install folder without its
        // trailing separator. Changed must be raised with the very instance that Update returns.
        var saved = service.Update(service.Current with { LastLoginEmail = "  Player@Example.COM ", DefaultInstallDirectory = install + "/", UiScalePercent = 120, Language = LauncherLanguages.JapaneseJapan });
        Assert.Equal("player@example.com", saved.LastLoginEmail);
        Assert.Equal(install, saved.DefaultInstallDirectory);
        Assert.Same(saved, raised);
        // A new service over the same folder reads 120, so Update saved to disk before returning.
        Assert.Equal(120, Service(folder).Current.UiScalePercent);

        // The placement helpers return false instead of throwing; a NaN coordinate is refused, and
        // the reload below shows the accepted values were saved.
        Assert.True(service.TrySaveAiWindowPlacement(10, 20));
        Assert.False(service.TrySaveFriendsWindowPlacement(double.NaN, 0));
        Assert.True(service.TryDismissAiAssistantHint());
        var reloaded = Service(folder).Current;
        Assert.Equal((10.0, 20.0), (reloaded.AiWindowLeft, reloaded.AiWindowTop));
        Assert.True(reloaded.AiAssistantHintDismissed);

        // An install folder that can't be reached at start (a file now stands in its place) keeps every saved setting.
        Directory.Delete(install);
        File.WriteAllText(install, "");
        var offline = Service(folder).Current;
        Assert.Equal((120, install), (offline.UiScalePercent, offline.DefaultInstallDirectory));
        File.Delete(install);

        // Reset restores the defaults on disk as well, so a fresh service reads the default scale
        // of 100.
        service.Reset();
        Assert.Equal(100, Service(folder).Current.UiScalePercent);
    }

    /// <summary>
    /// Each row pairs a field key used in the switch below with the exact message the service must
    /// throw for it.
    /// </summary>
    public static TheoryData<string, string> Ranges => new()
    {
        { "language", "지원하지 않는 언어입니다." },
        { "scale", "UI 확대 비율은 80%에서 150% 사이여야 합니다." },
        { "master", "마스터 볼륨은 0%에서 100% 사이여야 합니다." },
        { "music", "배경 음악 볼륨은 0%에서 100% 사이여야 합니다." },
        { "notification", "알림음 볼륨은 0%에서 100% 사이여야 합니다." },
        { "speed", "다운로드 속도 제한 값이 허용 범위를 벗어났습니다." },
        { "downloads", "동시 다운로드 개수는 1개에서 4개 사이여야 합니다." },
        { "root", "드라이브 루트는 게임 설치 위치로 사용할 수 없습니다." },
        { "empty", "게임 설치 위치를 선택해 주세요." },
    };

    [Theory]
    [MemberData(nameof(Ranges))]
    public void EachRangeIsRefusedWithItsMessageAndNothingIsSaved(string field, string message)
    {
        var folder = Directory.CreateTempSubdirectory("settings-").FullName;
        var service = Service(folder);
        // The install folder is set to the existing temp folder so that only the field under test
        // is invalid.
        var current = service.Current with { DefaultInstallDirectory = folder };
        // Where a range is known, each value is one step past it: scale 151, a volume of -1 or
        // 101, and five downloads. "/" is a drive root and " " is blank.
        var requested = field switch
        {
            "language" => current with { Language = "fr-FR" },
            "scale" => current with { UiScalePercent = 151 },
            "master" => current with { MasterVolumePercent = -1 },
            "music" => current with { BackgroundMusicVolumePercent = 101 },
            "notification" => current with { NotificationSoundVolumePercent = 101 },
            "speed" => current with { DownloadSpeedLimitMbps = 1025 },
            "downloads" => current with { MaxConcurrentDownloads = 5 },
            "root" => current with { DefaultInstallDirectory = "/" },
            _ => current with { DefaultInstallDirectory = " " },
        };
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => service.Update(requested)).Message);
        // A refused update must not have written a settings file.
        Assert.False(File.Exists(service.SettingsPath));
    }

    [Fact]
    public void LegacySettingsAreCopiedAndTheOldWindowPlacementMerged()
    {
        // LegacyDirectories[0] resolves under the temp XDG_DATA_HOME that TestHome sets, so this
        // writes no real user data.
        var legacy = Directory.CreateDirectory(LauncherDataPaths.LegacyDirectories[0]).FullName;
        File.WriteAllText(Path.Combine(legacy, "settings.json"), """{ "uiScalePercent": 90, "language": "en-US" }""");
        var folder = Directory.CreateTempSubdirectory("settings-").FullName;
        File.WriteAllText(Path.Combine(folder, "ai-window-placement.json"), """{ "left": 5, "top": 6 }""");
        var migrated = new LauncherSettingsService(folder, migrateLegacyData: true, manageStartupRegistration: false).Current;
        // The legacy values are copied and the separate ai-window-placement.json is merged into
        // AiWindowLeft and AiWindowTop, then that file is deleted; the legacy settings file stays
        // where it was.
        Assert.Equal((90, "en-US", 5.0, 6.0), (migrated.UiScalePercent, migrated.Language, migrated.AiWindowLeft!.Value, migrated.AiWindowTop!.Value));
        Assert.True(File.Exists(Path.Combine(legacy, "settings.json")));
        Assert.False(File.Exists(Path.Combine(folder, "ai-window-placement.json")));
        // With the current settings.json broken, the service falls back to the default 100 rather
        // than throwing, and it does not copy the legacy value 90 again.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{ broken");
        Assert.Equal(100, new LauncherSettingsService(folder, migrateLegacyData: true, manageStartupRegistration: false).Current.UiScalePercent);
        Directory.Delete(legacy, true);
    }
}
