/*
 * Builds the launcher's fixed configuration from constant URLs and checks each one first, throwing
 * InvalidOperationException on any failure. Load requires the API address to be a bare origin, and
 * the website and manifest addresses to be HTTPS. The API and manifest bases get a trailing slash,
 * and the version comes from assembly metadata. Load always sets AllowInsecureLoopback to false.
 */
using System.Reflection;

namespace QuataNo.RealLauncher;

public sealed record LauncherOptions(
    Uri ApiBaseUrl,
    Uri WebsiteUrl,
    Uri GameManifestBaseUrl,
    string LauncherVersion,
    bool AllowInsecureLoopback
)
{
    private const string ApiBaseUrlValue = "https://b.gameportal.example";
    private const string WebsiteUrlValue = "https://www.gameportal.example";
    private const string GameManifestBaseUrlValue = "https://s.gameportal.example/games/";

    public static LauncherOptions Load()
    {
        if (!Uri.TryCreate(ApiBaseUrlValue, UriKind.Absolute, out var api))
        {
            throw new InvalidOperationException("QuataNo Backend API 주소가 올바르지 않습니다.");
        }

        // Comparing the authority part with the raw constant rejects anything beyond scheme, host
        // and port, and the later checks reject any path, query, fragment or user info.
        if (
            !string.Equals(
                api.GetLeftPart(UriPartial.Authority),
                ApiBaseUrlValue,
                StringComparison.OrdinalIgnoreCase
            )
            || api.AbsolutePath != "/"
            || !string.IsNullOrEmpty(api.Query)
            || !string.IsNullOrEmpty(api.Fragment)
            || !string.IsNullOrEmpty(api.UserInfo)
        )
        {
            throw new InvalidOperationException(
                "QuataNo Backend는 https://b.gameportal.example 주소만 허용합니다."
            );
        }

        if (
            !Uri.TryCreate(WebsiteUrlValue, UriKind.Absolute, out var website)
            || website.Scheme != Uri.UriSchemeHttps
        )
        {
            throw new InvalidOperationException("QuataNo 웹사이트 주소는 HTTPS여야 합니다. 로컬 개발에서는 loopback HTTP만 사용할 수 있습니다.");
        }

        if (
            !Uri.TryCreate(GameManifestBaseUrlValue, UriKind.Absolute, out var games)
            || games.Scheme != Uri.UriSchemeHttps
        )
        {
            throw new InvalidOperationException(
                "게임 배포 매니페스트 주소는 HTTPS여야 합니다."
            );
        }

        // The trailing slash makes relative URIs resolved against these bases append to them;
        // without it, resolving "x.json" against ".../games" would replace the "games" segment.
        return new LauncherOptions(
            EnsureTrailingSlash(api),
            website,
            EnsureTrailingSlash(games),
            GetLauncherVersion(),
            false
        );
    }

    private static Uri EnsureTrailingSlash(Uri uri)
    {
        return uri.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? uri
            : new Uri(uri.AbsoluteUri + "/");
    }

    private static string GetLauncherVersion()
    {
        var informationalVersion = typeof(LauncherOptions)
            .Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Drops build metadata after '+', so "1.2.3+abc" becomes "1.2.3".
            return informationalVersion.Split('+', 2)[0];
        }

        var assemblyVersion = typeof(LauncherOptions)
            .Assembly
            .GetName()
            .Version;
        return assemblyVersion?.ToString(3) ?? "0.1.0";
    }
}
