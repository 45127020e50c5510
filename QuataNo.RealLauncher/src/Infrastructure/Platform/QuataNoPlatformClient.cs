/*
 * Calls the platform API. Every request goes through SendAsync, which adds a bearer token when one
 * is given and a JSON body when there is one. The POST calls go through CallAsync, which reads a
 * typed reply. ThrowIfFailedAsync turns any non-success status into a QuataNoApiException built
 * from the error envelope, or from the status when there is no envelope. Store calls use the grant
 * token that a store exchange returns in place of an account access token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuataNo.RealLauncher.Infrastructure.Services;

namespace QuataNo.RealLauncher.Infrastructure.Platform;

/// <summary>Calls the QuataNo platform API: the game catalogue, store exchanges and launch sessions.</summary>
public sealed class QuataNoPlatformClient
{
    internal static class Paths
    {
        /// <summary>
        /// Game keys are escaped, so "my game" becomes "v1/games/my%20game"; LaunchSessions appends
        /// "/launch-sessions" to that.
        /// </summary>
        public static string Game(string gameKey) => $"v1/games/{Uri.EscapeDataString(gameKey)}";
        public static string LaunchSessions(string gameKey) => Game(gameKey) + "/launch-sessions";
        public const string StoreExchange = "v1/store/exchange";
        public const string StoreLink = "v1/store/link";
        public const string StoreRevoke = "v1/store/revoke";
        public const string StoreLaunchSessions = "v1/store/launch-sessions";
    }

    /// <summary>
    /// Web defaults write camelCase names and read property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;

    public QuataNoPlatformClient(LauncherOptions options, HttpMessageHandler? handler = null)
    {
        _httpClient = ServiceHttp.CreateClient(options.ApiBaseUrl, options, handler);
    }

    /// <summary>Null when the catalogue has no such game.</summary>
    public async Task<GameCatalogEntry?> GetGameAsync(string gameKey, string? accessToken, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, Paths.Game(gameKey), accessToken, null, cancellationToken);
        // A 404 means the game is absent. Any other failure throws inside ReadAsync.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return await ReadAsync<GameCatalogEntry>(response, cancellationToken);
    }

    public Task<StoreSessionResponse> ExchangeStoreAsync(string gameKey, string distribution, string proof, string deviceKey, CancellationToken cancellationToken) =>
        CallAsync<StoreSessionResponse>(Paths.StoreExchange, null, new { gameKey, distribution, proof, deviceKey }, cancellationToken);

    public Task<StoreSessionResponse> CompleteStoreLinkAsync(string accessToken, string gameKey, string challengeToken, string deviceKey, CancellationToken cancellationToken) =>
        CallAsync<StoreSessionResponse>(Paths.StoreLink, accessToken, new { gameKey, challengeToken, deviceKey }, cancellationToken);

    public async Task RevokeStoreSessionAsync(string grantToken, CancellationToken cancellationToken)
    {
        // The grant token is the bearer, and an empty JSON object is posted as the body.
        using var response = await SendAsync(HttpMethod.Post, Paths.StoreRevoke, grantToken, new { }, cancellationToken);
        await ThrowIfFailedAsync(response, cancellationToken);
    }

    public Task<LaunchSessionResponse> CreateLaunchSessionAsync(string accessToken, string gameKey, LaunchSessionRequest request, CancellationToken cancellationToken) =>
        CallAsync<LaunchSessionResponse>(Paths.LaunchSessions(gameKey), accessToken, request, cancellationToken);

    public Task<LaunchSessionResponse> CreateStoreLaunchSessionAsync(string grantToken, LaunchSessionRequest request, CancellationToken cancellationToken) =>
        CallAsync<LaunchSessionResponse>(Paths.StoreLaunchSessions, grantToken, request, cancellationToken);

    private async Task<T> CallAsync<T>(string path, string? token, object body, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Post, path, token, body, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? token, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Serializing by the runtime type keeps the properties of anonymous and derived bodies.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await ThrowIfFailedAsync(response, cancellationToken);
        // A body that deserializes to null, such as the JSON literal null, becomes
        // INVALID_RESPONSE.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
            ?? throw new QuataNoApiException("INVALID_RESPONSE", "서버 응답을 확인할 수 없습니다.", null, response.StatusCode, null);
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        ApiErrorEnvelope? envelope = null;
        // An error body that is not valid JSON is ignored, and the status is used instead.
        try { envelope = await response.Content.ReadFromJsonAsync<ApiErrorEnvelope>(cancellationToken); }
        catch (JsonException) { }
        // Without an envelope code the code comes from the status, so 503 gives "HTTP_503".
        throw new QuataNoApiException(envelope?.Error?.Code ?? "HTTP_" + (int)response.StatusCode,
            envelope?.Error?.Message ?? "요청을 처리하지 못했습니다.", envelope?.RequestId, response.StatusCode, null);
    }
}
