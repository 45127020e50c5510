/*
 * Decides whether an external link may be opened: only HTTPS without user info, to the configured
 * website host, the portal domain or one of its subdomains.
 */
namespace QuataNo.RealLauncher.Infrastructure.Security;

public sealed class ExternalLinkPolicy {
    private readonly string _websiteHost;

    public ExternalLinkPolicy(LauncherOptions options) {
        _websiteHost = options.WebsiteUrl.Host;
    }

    public bool IsAllowed(Uri uri) {
        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo)) {
            return false;
        }

        // The leading dot matches shop.games-portal.example but not evilgames-portal.example.
        return string.Equals(uri.Host, _websiteHost, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(uri.Host, "games-portal.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.EndsWith(".games-portal.example", StringComparison.OrdinalIgnoreCase);
    }
}
