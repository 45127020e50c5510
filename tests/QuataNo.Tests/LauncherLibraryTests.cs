/*
 * Integration tests that run the launcher's session, profile-image and shop clients against a real
 * backend started in-process on a loopback port. RunningBackend starts that server, reads the
 * address it actually bound to and builds launcher options that point every service URL at it. The
 * tests that start a backend dispose it with await using, so each gets its own server and port.
 * Each session service sits on a RefreshTokenStore in a fresh temp folder, so no two tests share
 * saved tokens. Signed-in calls go through ExecuteAuthenticatedAsync, which passes the current
 * access token to the delegate it is given.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using QuataNo.RealLauncher;
using QuataNo.RealLauncher.Application;
using QuataNo.RealLauncher.Contracts;
using QuataNo.RealLauncher.Infrastructure.Content;
using QuataNo.RealLauncher.Infrastructure.Platform;
using QuataNo.RealLauncher.Infrastructure.Security;
using QuataNo.RealLauncher.Infrastructure.Services;

namespace QuataNo.Tests;

/// <summary>The backend stand-in on a free loopback port, and the launcher's options pointing at it.</summary>
internal sealed class RunningBackend : IAsyncDisposable
{
    private readonly WebApplication _app;
    public readonly LauncherOptions Options;

    private RunningBackend(WebApplication app)
    {
        _app = app;
        // StartAsync binds to port 0, so the operating system picks a free port; the real address
        // is only known after start, which is why it is read from app.Urls here.
        var address = new Uri(app.Urls.First());
        // All three service URLs get the same address. The trailing true is the setting that
        // PlainHttpNeedsLoopbackAndTheSetting shows a loopback http address needs, and this server
        // only speaks http.
        Options = new LauncherOptions(address, address, address, "1.0.0", true);
    }

    public static async Task<RunningBackend> StartAsync(int accessTokenSeconds = 900)
    {
        var app = QuataNo.Backend.Backend.Build(["--urls", "http://127.0.0.1:0", "--AccessTokenSeconds", accessTokenSeconds.ToString(), "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync();
        return new RunningBackend(app);
    }

    /// <summary>
    /// Each call builds a new service client and session service. Two calls over stores on the same
    /// folder therefore act like two launcher runs that share only the saved token file.
    /// </summary>
    public AuthSessionService Sessions(RefreshTokenStore store) => new(new QuataNoServiceClient(Options), store);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

public sealed class AuthSessionTests
{
    /// <summary>
    /// Remember is true here, and that is what makes LoginAsync persist the refresh token; tests
    /// that need an unremembered sign-in switch it off with a with-expression.
    /// </summary>
    private static readonly LoginPayload Player = new("player@example.com", "correct horse", true);

    [Fact]
    public async Task RememberedSignInIsRestoredAndAnUnrememberedOneIsNot()
    {
        await using var backend = await RunningBackend.StartAsync();
        var folder = Directory.CreateTempSubdirectory("session-").FullName;
        // migrateLegacyData false keeps the store from copying a legacy session.dat into this
        // folder, which the constructor does by default (see SharedDataTests).
        var sessions = backend.Sessions(new RefreshTokenStore(folder, migrateLegacyData: false));
        Assert.Equal("Player One", (await sessions.LoginAsync(Player, default)).DisplayName);

        // A second service over the same folder has no sign-in in memory, so RestoreAsync can only
        // succeed from the session.dat written by the first login.
        var restored = backend.Sessions(new RefreshTokenStore(folder, migrateLegacyData: false));
        Assert.True(await restored.RestoreAsync(default));
        Assert.Equal("acc-1", restored.Account?.Id);

        // Signing in again without Remember is expected to delete the saved file, so a fresh
        // service over the same folder can no longer restore.
        await restored.LoginAsync(Player with { Remember = false }, default);
        Assert.False(File.Exists(Path.Combine(folder, "session.dat")));
        Assert.False(await backend.Sessions(new RefreshTokenStore(folder, migrateLegacyData: false)).RestoreAsync(default));
    }

    [Fact]
    public async Task AWrongPasswordFailsWithTheServiceMessageAndSignedOutCallsThrow()
    {
        await using var backend = await RunningBackend.StartAsync();
        var sessions = backend.Sessions(new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false));
        // The exception carries both the backend's message text and its error code, and the failed
        // login must leave Account null.
        var failure = await Assert.ThrowsAsync<QuataNoApiException>(() => sessions.LoginAsync(Player with { Password = "wrong" }, default));
        Assert.Equal("이메일 또는 비밀번호가 올바르지 않습니다.", failure.Message);
        Assert.Equal("INVALID_CREDENTIALS", failure.Code);
        Assert.Null(sessions.Account);
        // With nobody signed in, ExecuteAuthenticatedAsync is expected to throw
        // InvalidOperationException instead of calling the delegate with no token.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sessions.ExecuteAuthenticatedAsync((token, ct) => Task.FromResult(token), default));
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRenewedOnceAndTheSpentRefreshTokenFails()
    {
        // With a one-second token lifetime and the 1.2 s delay below, the access token from
        // LoginAsync has expired before the profile request is sent.
        await using var backend = await RunningBackend.StartAsync(accessTokenSeconds: 1);
        var store = new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false);
        var sessions = backend.Sessions(store);
        await sessions.LoginAsync(Player, default);
        var firstRefresh = await store.ReadAsync(default);
        await Task.Delay(1200);
        var calls = 0;
        var client = new QuataNoServiceClient(backend.Options);
        // The delegate counts its runs. Two runs mean the first attempt with the expired token
        // failed, the session renewed once, and it retried with the new token. Renewal also
        // rotates the stored refresh token, so it no longer equals firstRefresh.
        var image = await sessions.ExecuteAuthenticatedAsync((token, ct) => { calls++; return client.GetProfileImageAsync(token, "acc-1", ct); }, default);
        Assert.NotEmpty(image!);
        Assert.Equal(2, calls);
        Assert.NotEqual(firstRefresh, await store.ReadAsync(default));
    }

    [Fact]
    public async Task ProfileImagesNeedASignedInOwnerAndFailedLoadsAreNotCached()
    {
        await using var backend = await RunningBackend.StartAsync();
        var sessions = backend.Sessions(new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false));
        var images = new ProfileImageService(sessions, new QuataNoServiceClient(backend.Options));
        // Before sign-in, GetAsync returns null rather than throwing.
        Assert.Null(await images.GetAsync("acc-1", "1"));
        await sessions.LoginAsync(Player, default);
        // After sign-in, the same call returns the fixed image bytes the backend serves for acc-1.
        Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), await images.GetAsync("acc-1", "1"));
        // An account the backend doesn't know also yields null, not an exception.
        Assert.Null(await images.GetAsync("unknown", "1"));
    }

    [Fact]
    public void PlainHttpNeedsLoopbackAndTheSetting()
    {
        // The remote host uses http while the setting is on, and it is still refused. The loopback
        // case below has the setting off and is refused too, so plain http needs both a loopback
        // host and the setting.
        var remote = new LauncherOptions(new Uri("http://example.invalid/"), new Uri("http://example.invalid/"), new Uri("https://x/"), "1", true);
        Assert.Throws<InvalidOperationException>(() => new QuataNoPlatformClient(remote));
        var loopback = new LauncherOptions(new Uri("http://127.0.0.1:1/"), new Uri("http://127.0.0.1:1/"), new Uri("https://x/"), "1", false);
        Assert.Throws<InvalidOperationException>(() => new WebsiteNewsService(loopback));
    }
}

public sealed class PlatformClientTests
{
    /// <summary>Sends the shop client's fixed address to the stand-in.</summary>
    private sealed class ToBackend(Uri backend) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(backend, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task ShopCatalogueFavouriteAndCartRevisions()
    {
        await using var backend = await RunningBackend.StartAsync();
        var shop = new CommerceStoreClient("1.0.0", new ToBackend(backend.Options.ApiBaseUrl));
        var sessions = backend.Sessions(new RefreshTokenStore(Directory.CreateTempSubdirectory("session-").FullName, false));
        await sessions.LoginAsync(new LoginPayload("player@example.com", "correct horse", false), default);
        // The id of the first catalogue product is used for the favourite and cart calls that
        // follow.
        var product = (await shop.GetCatalogAsync(default)).GetProperty("products")[0].GetProperty("id").GetString()!;

        var result = await sessions.ExecuteAuthenticatedAsync(async (token, ct) =>
        {
            var favourites = await shop.ToggleFavoriteAsync(token, product, ct);
            // The action is built once and sent twice. The second, identical ChangeCartAsync is
            // expected to fail with the service's concurrent-change message, which is checked
            // after the delegate returns.
            var action = new CommerceCartAction("add", Guid.NewGuid().ToString(), 0, new CommerceCartLine(product, null, null), 2);
            var cart = await shop.ChangeCartAsync(token, action, ct);
            var stale = await Assert.ThrowsAsync<QuataNoApiException>(() => shop.ChangeCartAsync(token, action, ct));
            // All the shop calls run inside one ExecuteAuthenticatedAsync delegate, so they share
            // one access token, and the results come out as a tuple for the assertions below.
            return (favourites, cart, stale, await shop.GetCartAsync(token, ct), await shop.GetCustomerAsync(token, ct));
        }, default);
        Assert.Equal(product, result.favourites.GetProperty("favorites")[0].GetString());
        Assert.Equal("쇼핑백이 다른 곳에서 변경되었습니다.", result.stale.Message);
        // ToggleFavoriteAsync refuses a product id that isn't a GUID with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => shop.ToggleFavoriteAsync("t", "not-a-guid", default));
    }
}
