/*
 * Loads other accounts' profile images through the authenticated backend and caches the load
 * tasks, so concurrent callers share one request and failed loads can be retried.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuataNo.RealLauncher.Infrastructure.Services;

namespace QuataNo.RealLauncher.Application;

public sealed class ProfileImageService
{
    private const int MaximumCachedImages = 200;
    private readonly AuthSessionService _sessionService;
    private readonly QuataNoServiceClient _backendClient;
    private readonly ConcurrentDictionary<string, Task<byte[]?>> _cache = new(StringComparer.Ordinal);

    public ProfileImageService(AuthSessionService sessionService, QuataNoServiceClient backendClient)
    {
        _sessionService = sessionService;
        _backendClient = backendClient;
    }

    public async Task<byte[]?> GetAsync(string accountId, string version)
    {
        string? owner = _sessionService.Account?.Id;
        if (owner is null)
        {
            return null;
        }

        // Including the signed-in owner keeps images fetched under one session from being served
        // to another. The version only changes the key and is not passed to the loader.
        string key = owner + ':' + accountId + ':' + version;
        // The size bound is crude: once 200 entries exist, the whole cache is dropped instead of
        // single entries.
        if (_cache.Count >= MaximumCachedImages)
        {
            _cache.Clear();
        }

        Task<byte[]?> load = _cache.GetOrAdd(key, _ => LoadAsync(accountId));
        var image = await load;
        if (image is null)
        {
            // The entry is removed only if it still holds this same task, so a newer load stored
            // by another caller survives.
            _cache.TryRemove(new KeyValuePair<string, Task<byte[]?>>(key, load));
        }

        return image;
    }

    private async Task<byte[]?> LoadAsync(string accountId)
    {
        try
        {
            // API errors and the 10-second timeout both become null, which GetAsync evicts as a
            // miss.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await _sessionService.ExecuteAuthenticatedAsync(
                (token, cancellationToken) => _backendClient.GetProfileImageAsync(token, accountId, cancellationToken),
                timeout.Token);
        }
        catch (Exception exception) when (exception is QuataNoApiException or OperationCanceledException)
        {
            return null;
        }
    }
}
