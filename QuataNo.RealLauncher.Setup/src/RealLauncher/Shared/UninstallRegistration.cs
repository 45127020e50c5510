using Microsoft.Win32;

namespace QuataNo.RealLauncher.Shared;

public static class UninstallRegistration
{
    public const string KeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RealLauncher";

    public const string Publisher = "QuataNo, Inc.";

    /// <summary>
    /// 기존 설치의 제거 정보에 현재 게시자 이름을 다시 기록한다.
    /// 쓰기 권한이 없거나 기록에 실패해도 예외를 던지지 않는다.
    /// </summary>
    public static void RefreshPublisher()
    {
        // Only the per-user key is touched. A missing key means there is nothing to refresh, and
        // the value is written only when it differs.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            if (key is not null &&
                !string.Equals(key.GetValue("Publisher") as string, Publisher, StringComparison.Ordinal))
            {
                key.SetValue("Publisher", Publisher);
            }
        }
        catch (Exception exception)
            when (exception is UnauthorizedAccessException
                or System.Security.SecurityException or IOException)
        {
        }
    }
}
