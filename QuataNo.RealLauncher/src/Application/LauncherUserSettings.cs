/*
 * Holds the launcher's per-user preferences as an immutable record whose property initializers
 * supply every default, so a plain new instance is the default settings and changes are made by
 * copying with `with`. The install directory default is computed from the current user's local
 * application data folder each time an instance is created.
 */
using System.IO;

namespace QuataNo.RealLauncher.Application
{
    public sealed record LauncherUserSettings
    {
        /// <summary>
        /// A record built without setting SchemaVersion takes this value.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; init; } = CurrentSchemaVersion;

        public bool RunAtWindowsStartup { get; init; } = false;

        public bool MinimizeToTrayOnClose { get; init; } = false;

        public bool MinimizeAfterGameLaunch { get; init; } = true;

        public bool RestoreAfterGameExit { get; init; } = true;

        public string Language { get; init; } = "ko-KR";

        public int UiScalePercent { get; init; } = 100;

        public bool ReduceMotion { get; init; } = false;

        public bool BackgroundMusicEnabled { get; init; } = true;

        public int MasterVolumePercent { get; init; } = 100;

        public int BackgroundMusicVolumePercent { get; init; } = 50;

        public int NotificationSoundVolumePercent { get; init; } = 50;

        public string LastLoginEmail { get; init; } = string.Empty;

        public string DefaultInstallDirectory { get; init; } = GetDefaultInstallDirectory();

        public int DownloadSpeedLimitMbps { get; init; } = 0;

        public bool DownloadCompletedNotification { get; init; } = true;

        public int MaxConcurrentDownloads { get; init; } = 2;

        public bool NotificationGameUpdateCompleted { get; init; } = true;

        public bool NotificationInstallCompleted { get; init; } = true;

        public bool NotificationNewGameRelease { get; init; } = true;

        public bool NotificationMaintenance { get; init; } = true;

        public bool NotificationSoundEnabled { get; init; } = true;

        /// <summary>
        /// AI 도우미 창의 마지막 화면 좌표(DIU). 처음에는 null이다.
        /// </summary>
        public double? AiWindowLeft { get; init; }

        public double? AiWindowTop { get; init; }

        /// <summary>
        /// 친구 창의 마지막 화면 좌표(DIU).
        /// </summary>
        public double? FriendsWindowLeft { get; init; }

        public double? FriendsWindowTop { get; init; }

        public bool AiAssistantHintDismissed { get; init; }

        /// <summary>
        /// Returns a new instance on each call, so every default, including the computed install
        /// directory, is evaluated again at that moment.
        /// </summary>
        public static LauncherUserSettings Defaults()
        {
            return new LauncherUserSettings();
        }

        /// <summary>
        /// Called from the DefaultInstallDirectory initializer, once per constructed record. The
        /// result is the local application data folder followed by QuataNo and Games, for example
        /// &lt;LocalApplicationData&gt;\QuataNo\Games on Windows.
        /// </summary>
        private static string GetDefaultInstallDirectory()
        {
            return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "QuataNo",
                "Games");
        }
    }
}
