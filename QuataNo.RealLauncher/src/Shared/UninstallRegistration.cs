/*
 * Sets the Publisher value on the current user's uninstall registry entry. A missing key is left
 * alone, and access, security or IO failures are swallowed.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace QuataNo.RealLauncher.Shared;

public static class UninstallRegistration
{
    public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RealLauncher";
    public const string Publisher = "QuataNo, Inc.";

    public static void RefreshPublisher()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
            // The ordinal comparison rewrites the value only when it differs, including by case or
            // by not being a string.
            if (key is not null &&
                !string.Equals(key.GetValue("Publisher") as string, Publisher, StringComparison.Ordinal))
            {
                key.SetValue("Publisher", Publisher);
            }
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or SecurityException or IOException)
        {
            // 설치/제거 등록 정보를 갱신하지 못해도 계속 진행합니다.
        }
    }
}
