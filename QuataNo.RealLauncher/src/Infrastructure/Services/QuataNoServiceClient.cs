/*
 * Calls the account API. Sign-in and renewal both post JSON through SendForTokensAsync, which maps
 * the reply into AuthTokens and an AccountSummary. SendAsync turns connection failures into
 * SERVICE_UNAVAILABLE with no status, and ThrowIfFailedAsync turns error replies into a
 * QuataNoApiException carrying the status. ServiceHttp builds the HttpClient for this client and
 * for the platform and news clients. It checks the scheme, ensures a trailing slash, sets a
 * 15-second timeout and sets the user agent.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuataNo.RealLauncher.Domain;

namespace QuataNo.RealLauncher.Infrastructure.Services;

/// <summary>The tokens and account a sign-in or renewal returns.</summary>
public sealed record AuthTokens(string AccessToken, string RefreshToken, int ExpiresInSeconds, AccountSummary Account);

/// <summary>Calls the QuataNo account API: sign-in, token renewal and profile pictures.</summary>
public sealed class QuataNoServiceClient
{
    internal static class Paths
    {
        public const string Login = "v1/auth/login";
        public const string Refresh = "v1/auth/refresh";
        /// <summary>
        /// The account id is escaped so it stays one path segment.
        /// </summary>
        public static string Avatar(string accountId) => $"v1/accounts/{Uri.EscapeDataString(accountId)}/avatar";
    }

    private readonly HttpClient _httpClient;

    public QuataNoServiceClient(LauncherOptions options, HttpMessageHandler? handler = null)
    {
        _httpClient = ServiceHttp.CreateClient(options.ApiBaseUrl, options, handler);
    }

    public Task<AuthTokens> LoginAsync(string email, string password, CancellationToken cancellationToken) =>
        SendForTokensAsync(Paths.Login, new { email, password }, cancellationToken);

    public Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        SendForTokensAsync(Paths.Refresh, new { refreshToken }, cancellationToken);

    /// <summary>Null when the account has no picture.</summary>
    public async Task<byte[]?> GetProfileImageAsync(string accessToken, string accountId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Paths.Avatar(accountId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await SendAsync(request, cancellationToken);
        // A 404 is checked before the failure check, so a missing picture returns null instead of
        // throwing.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await ThrowIfFailedAsync(response, cancellationToken);
        // The image bytes are returned as the service sent them, with no format check.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private async Task<AuthTokens> SendForTokensAsync(string path, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        using var response = await SendAsync(request, cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);
        var reply = await response.Content.ReadFromJsonAsync<TokenReply>(cancellationToken)
            ?? throw new QuataNoApiException("INVALID_RESPONSE", "서버 응답을 확인할 수 없습니다.", null, response.StatusCode, null);
        // A null AvatarVersion leaves Avatar null. Any other version is wrapped in a
        // ProfileAvatar.
        return new AuthTokens(reply.AccessToken, reply.RefreshToken, reply.ExpiresInSeconds,
            new AccountSummary(reply.Account.Id, reply.Account.Email, reply.Account.DisplayName,
                reply.Account.AvatarVersion is null ? null : new ProfileAvatar(reply.Account.AvatarVersion)));
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            // Only HttpRequestException is wrapped. The wrapped exception has a null StatusCode,
            // so AuthSessionService's status filters do not treat it as a refused token.
            return await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            throw new QuataNoApiException("SERVICE_UNAVAILABLE", "서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.", null, null, exception);
        }
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        ApiErrorEnvelope? envelope = null;
        try { envelope = await response.Content.ReadFromJsonAsync<ApiErrorEnvelope>(cancellationToken); }
        catch (JsonException) { }
        throw new QuataNoApiException(envelope?.Error?.Code ?? "HTTP_" + (int)response.StatusCode,
            envelope?.Error?.Message ?? "요청을 처리하지 못했습니다.", envelope?.RequestId, response.StatusCode, null);
    }

    /// <summary>
    /// The attributes fix the JSON names regardless of the serializer options used to read the
    /// reply.
    /// </summary>
    private sealed record TokenReply(
        [property: JsonPropertyName("accessToken")] string AccessToken,
        [property: JsonPropertyName("refreshToken")] string RefreshToken,
        [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds,
        [property: JsonPropertyName("account")] AccountReply Account);

    private sealed record AccountReply(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("avatarVersion")] string? AvatarVersion);
}

/// <summary>
/// The clients' HTTP client. Service addresses are HTTPS, or plain HTTP to a loopback address when
/// LauncherOptions.AllowInsecureLoopback is set; redirects are not followed.
/// </summary>
internal static class ServiceHttp
{
    public static HttpClient CreateClient(Uri address, LauncherOptions options, HttpMessageHandler? handler)
    {
        // An https address always passes. An http address passes only with AllowInsecureLoopback
        // set and a loopback host. A non-loopback http host throws even with the flag set.
        if (address.Scheme != Uri.UriSchemeHttps && !(options.AllowInsecureLoopback && address.Scheme == Uri.UriSchemeHttp && address.IsLoopback))
            throw new InvalidOperationException("서버 주소는 HTTPS여야 합니다: " + address);
        // A supplied handler is used as given, so redirects are turned off only on the default
        // handler.
        var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            // The trailing slash makes relative paths append to the base. Without it, a base
            // ending in "/api" plus "v1/auth/login" would replace the "api" segment.
            BaseAddress = address.AbsoluteUri.EndsWith('/') ? address : new Uri(address.AbsoluteUri + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        };
        // A LauncherVersion of "1.0.0" gives the user agent "RealLauncher/1.0.0".
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"RealLauncher/{options.LauncherVersion}");
        return client;
    }
}
