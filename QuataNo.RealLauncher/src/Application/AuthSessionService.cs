using System.Net;
using QuataNo.RealLauncher.Contracts;
using QuataNo.RealLauncher.Domain;
using QuataNo.RealLauncher.Infrastructure.Security;
using QuataNo.RealLauncher.Infrastructure.Services;

namespace QuataNo.RealLauncher.Application;

/// <summary>
/// Holds the signed-in session. The refresh token is kept on disk only when the user asked to be
/// remembered; otherwise it lives in memory for this run.
/// </summary>
public sealed class AuthSessionService
{
    private readonly QuataNoServiceClient _client;
    private readonly RefreshTokenStore _tokenStore;
    private readonly SemaphoreSlim _renewal = new(1, 1);
    private AuthTokens? _tokens;
    private bool _remembered;

    public AuthSessionService(QuataNoServiceClient client, RefreshTokenStore tokenStore)
    {
        _client = client;
        _tokenStore = tokenStore;
    }

    /// <summary>Null while nobody is signed in.</summary>
    public AccountSummary? Account => _tokens?.Account;

    public async Task<AccountSummary> LoginAsync(LoginPayload payload, CancellationToken cancellationToken)
    {
        var tokens = await _client.LoginAsync(payload.Email.Trim(), payload.Password, cancellationToken);
        _tokens = tokens;
        _remembered = payload.Remember;
        if (payload.Remember) await _tokenStore.SaveAsync(tokens.RefreshToken, cancellationToken);
        else _tokenStore.Delete();
        return tokens.Account;
    }

    /// <summary>
    /// Restores a remembered session at start. A token the service refuses is dropped; false when
    /// there is no session to restore.
    /// </summary>
    public async Task<bool> RestoreAsync(CancellationToken cancellationToken)
    {
        var refreshToken = await _tokenStore.ReadAsync(cancellationToken);
        if (refreshToken is null) return false;
        try
        {
            _remembered = true;
            await RenewAsync(refreshToken, cancellationToken);
            return true;
        }
        catch (QuataNoApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
        {
            _tokenStore.Delete();
            return false;
        }
    }

    /// <summary>
    /// Runs the call with the current access token; when the service answers 401 the token is
    /// renewed once and the call repeated.
    /// </summary>
    public async Task<T> ExecuteAuthenticatedAsync<T>(Func<string, CancellationToken, Task<T>> call, CancellationToken cancellationToken)
    {
        var tokens = _tokens ?? throw new InvalidOperationException("QuataNo 계정으로 먼저 로그인해 주세요.");
        try
        {
            return await call(tokens.AccessToken, cancellationToken);
        }
        catch (QuataNoApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _renewal.WaitAsync(cancellationToken);
            try
            {
                // Another call may have renewed the session meanwhile.
                var current = _tokens ?? throw new InvalidOperationException("QuataNo 계정으로 먼저 로그인해 주세요.");
                if (ReferenceEquals(current, tokens)) await RenewAsync(current.RefreshToken, cancellationToken);
            }
            finally
            {
                _renewal.Release();
            }
            return await call(_tokens!.AccessToken, cancellationToken);
        }
    }

    private async Task RenewAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var tokens = await _client.RefreshAsync(refreshToken, cancellationToken);
        _tokens = tokens;
        if (_remembered) await _tokenStore.SaveAsync(tokens.RefreshToken, cancellationToken);
    }
}
