/*
 * Fetches the newest news items from the website's base address. A failed status becomes a
 * QuataNoApiException, a null body becomes an empty list, and the result is capped at count.
 */
using System.Net.Http.Json;
using QuataNo.RealLauncher.Domain;
using QuataNo.RealLauncher.Infrastructure.Services;

namespace QuataNo.RealLauncher.Infrastructure.Content;

/// <summary>Reads the website's newest news items.</summary>
public sealed class WebsiteNewsService
{
    /// <summary>
    /// A count of 5 gives "api/news?limit=5", resolved against WebsiteUrl.
    /// </summary>
    internal static string NewsPath(int count) => $"api/news?limit={count}";

    private readonly HttpClient _httpClient;

    public WebsiteNewsService(LauncherOptions options, HttpMessageHandler? handler = null)
    {
        _httpClient = ServiceHttp.CreateClient(options.WebsiteUrl, options, handler);
    }

    public async Task<IReadOnlyList<LauncherNewsItem>> GetLatestAsync(int count, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(NewsPath(count), cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new QuataNoApiException("NEWS_UNAVAILABLE", "소식을 불러오지 못했습니다.", null, response.StatusCode, null);
        var items = await response.Content.ReadFromJsonAsync<LauncherNewsItem[]>(cancellationToken) ?? [];
        // The cap holds even when the server returns more items than the limit asked for.
        return items.Take(count).ToArray();
    }
}
