namespace QuataNo.RealLauncher.Application;

/// <summary>
/// The languages the launcher offers, as culture names.
/// </summary>
public static class LauncherLanguages
{
    public const string KoreanKorea = "ko-KR";
    public const string EnglishUnitedStates = "en-US";
    public const string JapaneseJapan = "ja-JP";
    public const string ChineseSimplified = "zh-CN";
}
