// Stand-in for the servers the launcher's clients call, which these machines lack: the QuataNo API
// (accounts, catalogue, store exchanges, launch sessions), the website's news and the shop API.
// In memory, seeded from seed.json (or the file the Seed setting names); it checks what it
// receives. Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// Settings: Seed, AccessTokenSeconds (default 900).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuataNo.Backend;

public static class Paths
{
    public const string Login = "/v1/auth/login";
    public const string Refresh = "/v1/auth/refresh";
    public const string Avatar = "/v1/accounts/{accountId}/avatar";
    public const string Game = "/v1/games/{gameKey}";
    public const string LaunchSessions = "/v1/games/{gameKey}/launch-sessions";
    public const string StoreExchange = "/v1/store/exchange";
    public const string StoreLink = "/v1/store/link";
    public const string StoreRevoke = "/v1/store/revoke";
    public const string StoreLaunchSessions = "/v1/store/launch-sessions";
    public const string News = "/api/news";
    public const string Shop = "/api/public/store";
}

public sealed class BackendState
{
    public readonly JsonObject Seed;
    public readonly TimeSpan AccessTokenLifetime;
    public readonly ConcurrentDictionary<string, (string AccountId, DateTimeOffset Expires)> AccessTokens = new();
    public readonly ConcurrentDictionary<string, string> RefreshTokens = new();
    public readonly ConcurrentDictionary<string, string> StoreLinks = new();
    public readonly ConcurrentDictionary<string, (string StoreAccount, string GameKey, string DeviceKey)> Challenges = new();
    public readonly ConcurrentDictionary<string, (string AccountId, string GameKey)> Grants = new();
    public readonly ConcurrentDictionary<string, (long Revision, JsonArray Lines, JsonArray Favorites)> Customers = new();

    public BackendState(JsonObject seed, TimeSpan accessTokenLifetime)
    {
        Seed = seed;
        AccessTokenLifetime = accessTokenLifetime;
    }

    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    public JsonObject? Account(string id) => Seed["accounts"]!.AsArray().Select(a => a!.AsObject()).FirstOrDefault(a => (string?)a["id"] == id);

    public JsonObject? Game(string key) => Seed["games"]!.AsArray().Select(g => g!.AsObject()).FirstOrDefault(g => (string?)g["gameKey"] == key);

    public string? Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ")) return null;
        return AccessTokens.TryGetValue(header[7..], out var entry) && entry.Expires > DateTimeOffset.UtcNow ? entry.AccountId : null;
    }

    public object IssueTokens(string accountId)
    {
        var access = NewToken();
        var refresh = NewToken();
        AccessTokens[access] = (accountId, DateTimeOffset.UtcNow + AccessTokenLifetime);
        RefreshTokens[refresh] = accountId;
        var account = Account(accountId)!;
        return new
        {
            accessToken = access,
            refreshToken = refresh,
            expiresInSeconds = (int)AccessTokenLifetime.TotalSeconds,
            account = new { id = accountId, email = (string?)account["email"], displayName = (string?)account["displayName"], avatarVersion = account["avatar"] is null ? null : "1" },
        };
    }
}

public static class Backend
{
    public static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message }, requestId = Guid.NewGuid().ToString("N") }, statusCode: status);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var seedPath = builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var state = new BackendState(JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject(),
            TimeSpan.FromSeconds(builder.Configuration.GetValue("AccessTokenSeconds", 900)));
        var app = builder.Build();

        app.MapPost(Paths.Login, (JsonObject body) =>
        {
            var account = state.Seed["accounts"]!.AsArray().Select(a => a!.AsObject())
                .FirstOrDefault(a => string.Equals((string?)a["email"], (string?)body["email"], StringComparison.OrdinalIgnoreCase));
            if (account is null || (string?)account["password"] != (string?)body["password"])
                return Error(401, "INVALID_CREDENTIALS", "이메일 또는 비밀번호가 올바르지 않습니다.");
            return Results.Json(state.IssueTokens((string)account["id"]!));
        });
        app.MapPost(Paths.Refresh, (JsonObject body) =>
        {
            // Each refresh token is spent by its renewal.
            if ((string?)body["refreshToken"] is not { } token || !state.RefreshTokens.TryRemove(token, out var accountId))
                return Error(401, "INVALID_REFRESH_TOKEN", "로그인이 만료되었습니다. 다시 로그인해 주세요.");
            return Results.Json(state.IssueTokens(accountId));
        });
        app.MapGet(Paths.Avatar, (string accountId, HttpContext context) =>
        {
            if (state.Caller(context) is null) return Error(401, "UNAUTHORIZED", "로그인이 필요합니다.");
            return state.Account(accountId)?["avatar"] is JsonNode avatar
                ? Results.Bytes(Convert.FromBase64String((string)avatar!), "image/png")
                : Error(404, "NOT_FOUND", "프로필 사진이 없습니다.");
        });
        app.MapGet(Paths.Game, (string gameKey) =>
            state.Game(gameKey) is { } game ? Results.Json(game) : Error(404, "GAME_NOT_FOUND", "게임을 찾을 수 없습니다."));
        app.MapPost(Paths.StoreExchange, (JsonObject body) =>
        {
            var gameKey = (string?)body["gameKey"];
            var distribution = (string?)body["distribution"];
            var proof = (string?)body["proof"];
            var deviceKey = (string?)body["deviceKey"];
            if (state.Game(gameKey ?? "") is null) return Error(404, "GAME_NOT_FOUND", "게임을 찾을 수 없습니다.");
            if (distribution is not ("STEAM" or "EPIC") || string.IsNullOrWhiteSpace(proof) || string.IsNullOrWhiteSpace(deviceKey))
                return Error(400, "INVALID_STORE_PROOF", "스토어 인증 정보가 올바르지 않습니다.");
            // The stand-in Steam client has one logged-on user, so every Steam ticket is that
            // user's; an Epic exchange code names its account.
            var storeAccount = distribution == "STEAM" ? "steam:user" : "epic:" + proof;
            if (!state.StoreLinks.TryGetValue(storeAccount, out var accountId))
            {
                var challenge = BackendState.NewToken();
                state.Challenges[challenge] = (storeAccount, gameKey!, deviceKey!);
                return Results.Json(new { status = "LINK_REQUIRED", grantToken = (string?)null, expiresInSeconds = 600, challengeToken = challenge });
            }
            return Grant(accountId, gameKey!);
        });
        app.MapPost(Paths.StoreLink, (JsonObject body, HttpContext context) =>
        {
            if (state.Caller(context) is not { } accountId) return Error(401, "UNAUTHORIZED", "로그인이 필요합니다.");
            if ((string?)body["challengeToken"] is not { } challenge || !state.Challenges.TryRemove(challenge, out var pending) ||
                pending.GameKey != (string?)body["gameKey"] || pending.DeviceKey != (string?)body["deviceKey"])
                return Error(400, "INVALID_CHALLENGE", "스토어 연결 요청이 올바르지 않습니다.");
            state.StoreLinks[pending.StoreAccount] = accountId;
            return Grant(accountId, pending.GameKey);
        });
        app.MapPost(Paths.StoreRevoke, (HttpContext context) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && state.Grants.TryRemove(header[7..], out _)
                ? Results.NoContent()
                : Error(401, "INVALID_GRANT", "스토어 세션이 유효하지 않습니다.");
        });
        app.MapPost(Paths.StoreLaunchSessions, (JsonObject body, HttpContext context) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !state.Grants.TryGetValue(header[7..], out var grant))
                return Error(401, "INVALID_GRANT", "스토어 세션이 유효하지 않습니다.");
            return LaunchCode(body);
        });
        app.MapPost(Paths.LaunchSessions, (string gameKey, JsonObject body, HttpContext context) =>
        {
            if (state.Caller(context) is null) return Error(401, "UNAUTHORIZED", "로그인이 필요합니다.");
            return state.Game(gameKey) is null ? Error(404, "GAME_NOT_FOUND", "게임을 찾을 수 없습니다.") : LaunchCode(body);
        });
        app.MapGet(Paths.News, (int? limit) => Results.Json(state.Seed["news"]!.AsArray().Take(limit ?? 20)));

        app.MapGet(Paths.Shop, () => Results.Json(new { products = state.Seed["products"] }));
        app.MapGet(Paths.Shop + "/customer/overview", (HttpContext context) =>
            state.Caller(context) is { } id ? Results.Json(new { accountId = id, favorites = Customer(id).Favorites }) : Error(401, "UNAUTHORIZED", "로그인이 필요합니다."));
        app.MapGet(Paths.Shop + "/customer/cart", (HttpContext context) =>
            state.Caller(context) is { } id ? Cart(id) : Error(401, "UNAUTHORIZED", "로그인이 필요합니다."));
        app.MapPost(Paths.Shop + "/customer/cart", (JsonObject body, HttpContext context) =>
        {
            if (state.Caller(context) is not { } id) return Error(401, "UNAUTHORIZED", "로그인이 필요합니다.");
            var customer = Customer(id);
            var productId = (string?)body["line"]?["id"];
            if ((long?)body["revision"] != customer.Revision) return Error(409, "CART_REVISION_CONFLICT", "쇼핑백이 다른 곳에서 변경되었습니다.");
            if (!Products().Contains(productId)) return Error(404, "PRODUCT_NOT_FOUND", "상품을 찾을 수 없습니다.");
            var line = customer.Lines.Select(l => l!.AsObject()).FirstOrDefault(l => (string?)l["id"] == productId && (string?)l["color"] == (string?)body["line"]!["color"] && (string?)l["size"] == (string?)body["line"]!["size"]);
            var quantity = (int)body["quantity"]! + ((string?)body["type"] == "add" ? (int?)line?["quantity"] ?? 0 : 0);
            if (line is not null) customer.Lines.Remove(line);
            if (quantity > 0)
            {
                var added = body["line"]!.DeepClone().AsObject();
                added["quantity"] = quantity;
                customer.Lines.Add(added);
            }
            state.Customers[id] = customer with { Revision = customer.Revision + 1 };
            return Cart(id);
        });
        app.MapPost(Paths.Shop + "/customer/profile", (JsonObject body, HttpContext context) =>
        {
            if (state.Caller(context) is not { } id) return Error(401, "UNAUTHORIZED", "로그인이 필요합니다.");
            var productId = (string?)body["productId"];
            if ((string?)body["type"] != "toggle-favorite" || !Products().Contains(productId)) return Error(400, "INVALID_REQUEST", "요청이 올바르지 않습니다.");
            var favorites = Customer(id).Favorites;
            var existing = favorites.FirstOrDefault(f => (string?)f == productId);
            if (existing is null) favorites.Add(productId); else favorites.Remove(existing);
            return Results.Json(new { favorites });
        });
        return app;

        IResult Grant(string accountId, string gameKey)
        {
            var grant = BackendState.NewToken();
            state.Grants[grant] = (accountId, gameKey);
            return Results.Json(new { status = "GRANTED", grantToken = grant, expiresInSeconds = 600, challengeToken = (string?)null });
        }

        IResult LaunchCode(JsonObject body)
        {
            if (string.IsNullOrWhiteSpace((string?)body["deviceKeyThumbprint"]) || body["launcherInstanceId"] is null)
                return Error(400, "INVALID_LAUNCH_REQUEST", "실행 요청이 올바르지 않습니다.");
            return Results.Json(new { launchCode = BackendState.NewToken(), expiresInSeconds = 120 });
        }

        (long Revision, JsonArray Lines, JsonArray Favorites) Customer(string id) => state.Customers.GetOrAdd(id, _ => (0, new JsonArray(), new JsonArray()));
        IResult Cart(string id) { var c = Customer(id); return Results.Json(new { revision = c.Revision, lines = c.Lines }); }
        HashSet<string?> Products() => state.Seed["products"]!.AsArray().Select(p => (string?)p!["id"]).ToHashSet();
    }

    public static void Main(string[] args) => Build(args).Run();
}
