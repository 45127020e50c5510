/*
 * Turns raw launch arguments into validated store launch settings, or returns null when no
 * distribution is given. Only a fixed set of keys is read, and duplicate or malformed values throw
 * ArgumentException. Epic launches must carry an exchange code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuataNo.RealLauncher.Application;

public sealed class StoreLaunchArguments
{
    public required string GameKey { get; init; }
    public required string Distribution { get; init; }
    public string? EpicExchangeCode { get; init; }
    public string? EpicArtifactId { get; init; }
    public string? EpicInstallDirectory { get; init; }
    public string[] GameArguments { get; init; } = [];

    public static StoreLaunchArguments? Parse(string[] arguments)
    {
        // Caps input at 64 arguments and 16,384 characters in total before any parsing.
        if (arguments.Length > 64 || arguments.Sum(a => a.Length) > 16 * 1024)
        {
            throw new ArgumentException("실행 인수가 너무 깁니다.");
        }

        var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Everything after the 11-character "--game-arg=" prefix is kept verbatim and in order.
        // The key loop below skips these entries, because "game-arg" is not an accepted key.
        var gameArguments = arguments
            .Where(arg => arg.StartsWith("--game-arg=", StringComparison.Ordinal))
            .Select(arg => arg[11..])
            .ToArray();
        foreach (var arg in arguments)
        {
            // Splitting happens at the first '=', so "-AUTH_PASSWORD=a=b" yields the value "a=b".
            var separator = arg.IndexOf('=');
            if (separator < 0)
            {
                continue;
            }

            // Leading dashes are stripped, so "-game" and "--game" are the same key. The keys game
            // and distribution must be lowercase, while the other keys match in any case.
            var key = arg[..separator].TrimStart('-');
            if (key is not "game" and not "distribution"
                && !key.Equals("AUTH_PASSWORD", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("AUTH_TYPE", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("epicapp", StringComparison.OrdinalIgnoreCase)
                && !key.Equals("epic-install-dir", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!pairs.TryAdd(key, arg[(separator + 1)..]))
            {
                throw new ArgumentException("스토어 실행 인수가 중복되었습니다.");
            }
        }

        if (!pairs.TryGetValue("distribution", out string? distribution))
        {
            return null;
        }

        // The game key must start with a lowercase letter or digit and be at most 64 lowercase
        // letters, digits or hyphens.
        if (!pairs.TryGetValue("game", out string? gameKey) || !Regex.IsMatch(gameKey, "^[a-z0-9][a-z0-9-]{0,63}$"))
        {
            throw new ArgumentException("스토어에서 실행할 게임이 올바르지 않습니다.");
        }

        distribution = distribution.ToUpperInvariant();
        if (distribution is not ("STEAM" or "EPIC"))
        {
            throw new ArgumentException("지원하지 않는 스토어입니다.");
        }
        // Epic needs AUTH_TYPE to be exactly "exchangecode", an AUTH_PASSWORD of 16 to 2048
        // characters and an epicapp value. The install directory stays optional.
        if (distribution == "EPIC"
            && (!pairs.TryGetValue("AUTH_TYPE", out string? authType)
                || authType != "exchangecode"
                || !pairs.TryGetValue("AUTH_PASSWORD", out string? authCode)
                || authCode.Length is < 16 or > 2048
                || !pairs.ContainsKey("epicapp")))
        {
            throw new ArgumentException("Epic Games 런처에서 게임을 다시 실행해 주세요.");
        }

        return new StoreLaunchArguments
        {
            GameKey = gameKey,
            Distribution = distribution,
            EpicExchangeCode = pairs.GetValueOrDefault("AUTH_PASSWORD"),
            EpicArtifactId = pairs.GetValueOrDefault("epicapp"),
            EpicInstallDirectory = pairs.GetValueOrDefault("epic-install-dir"),
            GameArguments = gameArguments
        };
    }
}

public sealed record StoreLaunchState(
    string Stage,
    string? GameTitle = null,
    string? Distribution = null,
    string? Message = null,
    string? AccountName = null);
