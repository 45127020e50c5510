/*
 * Calls a remote store's JSON API for the catalog, the customer overview, the cart, favorite
 * toggles and cart changes. Public methods validate their input where needed and then hand off to
 * SendAsync. SendAsync builds the request under one base address, attaches a bearer token when one
 * is given, and sends any body as JSON. It buffers and parses each reply, and raises
 * QuataNoApiException with a STORE_ code on connection failure, an unparseable body, an error
 * status or a non-object root. Callers receive the parsed root object.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace QuataNo.RealLauncher.Infrastructure.Services;

/// <summary>스토어 공개 API를 호출합니다.</summary>
public sealed class CommerceStoreClient
{
    private const string StoreApi = "https://c.shop.example/api/public/store";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and null properties such as
    /// an absent Color or Size are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _httpClient;

    public CommerceStoreClient(string launcherVersion, HttpMessageHandler? handler = null)
    {
        // Without a supplied handler, redirects are not followed, so a 3xx reply reaches SendAsync
        // and ends as a STORE_HTTP_ error or an invalid-response error.
        var effectiveHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        _httpClient = new HttpClient(effectiveHandler) { Timeout = TimeSpan.FromSeconds(15) };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"RealLauncher/{launcherVersion}");
    }

    /// <summary>
    /// An empty resource targets the base address itself, and no token is sent.
    /// </summary>
    public Task<JsonElement> GetCatalogAsync(CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, string.Empty, body: null, token: null, cancellationToken);

    public Task<JsonElement> GetCustomerAsync(string token, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, "/customer/overview", body: null, token, cancellationToken);

    public Task<JsonElement> GetCartAsync(string token, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, "/customer/cart", body: null, token, cancellationToken);

    public Task<JsonElement> ToggleFavoriteAsync(string token, string productId, CancellationToken cancellationToken)
    {
        ValidateProductId(productId);
        return SendAsync(
            HttpMethod.Post,
            "/customer/profile",
            new { type = "toggle-favorite", productId },
            token,
            cancellationToken);
    }

    public Task<JsonElement> ChangeCartAsync(string token, CommerceCartAction action, CancellationToken cancellationToken)
    {
        ValidateCartAction(action);
        return SendAsync(HttpMethod.Post, "/customer/cart", action, token, cancellationToken);
    }

    public static void ValidateCartAction(CommerceCartAction action)
    {
        // Add needs a quantity of 1 to 99 while set allows 0 to 99, so set with 0 passes and add
        // with 0 fails; RequestId must be a hyphenated GUID in the D format, and Revision must lie
        // between 0 and the fixed upper bound inclusive.
        var invalidAction = action.Type is not ("add" or "set") ||
                      !Guid.TryParseExact(action.RequestId, "D", out _) ||
                      action.Revision is < 0 or > 9007199254740991 ||
                      action.Line is null ||
                      action.Quantity < (action.Type == "add" ? 1 : 0) ||
                      action.Quantity > 99;
        if (invalidAction)
            throw new ArgumentException("쇼핑백 요청 형식을 확인해 주세요.");
        // Line is known to be non-null here because a null Line already threw above; its Id must
        // also be a D-format GUID.
        ValidateProductId(action.Line!.Id);
        foreach (var value in new[] { action.Line.Color, action.Line.Size })
        {
            // Null options count as absent; a given option must be 1 to 40 lowercase letters,
            // digits or hyphens, so navy-blue passes and Navy fails.
            if (value is not null && !Regex.IsMatch(value, "^[a-z0-9-]{1,40}$", RegexOptions.CultureInvariant))
                throw new ArgumentException("상품 옵션을 확인해 주세요.");
        }
    }

    private static void ValidateProductId(string productId)
    {
        if (!Guid.TryParseExact(productId, "D", out _))
            throw new ArgumentException("상품 식별자를 확인해 주세요.");
    }

    private async Task<JsonElement> SendAsync(
        HttpMethod method,
        string resource,
        object? body,
        string? token,
        CancellationToken cancellationToken)
    {
        // Resources are appended to the base address as plain strings, so each must start with a
        // slash or be empty.
        using var request = new HttpRequestMessage(method, StoreApi + resource);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: JsonOptions);

        HttpResponseMessage response;
        try
        {
            // Only the headers are awaited here; the body is read below under a size limit.
            response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is wrapped; cancellation and timeout exceptions propagate
            // unchanged.
            throw new QuataNoApiException("STORE_UNAVAILABLE", "스토어에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.", null, null, ex);
        }

        using (response)
        {
            // Buffering caps the body at 2 MiB, and a larger body throws here, outside the
            // wrapping above.
            await response.Content.LoadIntoBufferAsync(maxBufferSize: 2 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
            JsonElement root;
            try
            {
                // The body is parsed before the status is checked, so an empty or non-JSON error
                // reply yields STORE_INVALID_RESPONSE with the status code instead of a
                // STORE_HTTP_ code.
                root = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                throw new QuataNoApiException(
                    "STORE_INVALID_RESPONSE",
                    "스토어 응답을 확인할 수 없습니다.",
                    null,
                    response.StatusCode,
                    null);
            }

            if (!response.IsSuccessStatusCode)
            {
                // The server's text is used only when the root is an object whose error property
                // is an object holding a string message; otherwise a generic message replaces it.
                string? message = root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("error", out var error) &&
                    error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("message", out var text) &&
                    text.ValueKind == JsonValueKind.String
                        ? text.GetString()
                        : null;
                // The code carries the numeric status, so a 404 becomes STORE_HTTP_404.
                throw new QuataNoApiException(
                    $"STORE_HTTP_{(int)response.StatusCode}",
                    message ?? "스토어 요청을 처리하지 못했습니다.",
                    null,
                    response.StatusCode,
                    null);
            }

            // Successful replies must be JSON objects; an array or bare value is rejected even
            // with a 2xx status.
            if (root.ValueKind != JsonValueKind.Object)
                throw new QuataNoApiException("STORE_INVALID_RESPONSE", "스토어 응답 형식이 올바르지 않습니다.", null, null, null);
            return root;
        }
    }
}
