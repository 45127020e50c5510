/*
 * Appends one line per call to a daily log file in the logs subfolder of the current data folder.
 * A process-wide lock serializes the appends, and every failure is swallowed.
 */
using System;
using System.IO;

namespace QuataNo.RealLauncher.Shared;

internal static class LauncherDiagnostics
{
    private static readonly object Sync = new();

    public static void Write(string area, string message)
    {
        try
        {
            var directory = Path.Combine(LauncherDataPaths.CurrentDirectory, "logs");
            Directory.CreateDirectory(directory);
            // CR and LF are replaced with spaces so each entry stays on one line.
            var line =
                $@"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{area}] {message.Replace('\r', ' ').Replace('\n', ' ')}{Environment.NewLine}";
            var path = Path.Combine(directory, $"launcher-{DateTimeOffset.Now:yyyyMMdd}.log");
            lock (Sync)
            {
                // Written as UTF-8 without a byte-order mark.
                File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
            }
        }
        catch (Exception)
        {
            // 로그 기록 실패는 사용자의 설치·실행 흐름을 바꾸지 않습니다.
        }
    }
}
