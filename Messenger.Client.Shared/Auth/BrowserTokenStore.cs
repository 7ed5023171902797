using System.Text.Json;
using Messenger.Client.Core;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Auth;

/// <summary>
/// Browser token store: the access token sits in localStorage so a reload stays signed in; the
/// refresh token is null on the web, where it lives in an HttpOnly cookie. It is also the
/// accessor for outgoing calls and renews an expired access token before handing it out.
/// </summary>
public sealed class BrowserTokenStore(IJSRuntime js, TokenRefresher refresher, TimeProvider time) : ITokenStore
{
    private const string AccessKey = "tg-access-token";
    private const string RefreshKey = "tg-refresh-token";
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private bool _loaded;
    private string? _access;
    private string? _refresh;

    public async Task<string?> GetCachedAccessTokenAsync()
    {
        await LoadAsync();
        return _access;
    }

    public async Task<string?> GetRefreshTokenAsync()
    {
        await LoadAsync();
        return _refresh;
    }

    /// <summary>
    /// The stored token, renewed first when it has expired. A rejected renewal signs out (null);
    /// an unreachable server keeps the old token, so the app stays usable offline.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        await LoadAsync();
        if (_access is null || !IsExpired(_access)) return _access;
        await _refreshGate.WaitAsync();
        try
        {
            // Another caller may have renewed it while this one waited.
            if (_access is null || !IsExpired(_access)) return _access;
            var attempt = _refresh is null
                ? await refresher.RefreshFromCookieAsync()
                : await refresher.RefreshAsync(_refresh);
            if (attempt.Status == TokenRefreshStatus.Success)
                await SetTokensAsync(attempt.Access!, attempt.Refresh ?? _refresh);
            else if (attempt.Status == TokenRefreshStatus.Rejected)
                await ClearAsync();
            return _access;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public async Task SetTokensAsync(string accessToken, string? refreshToken)
    {
        _access = accessToken;
        _refresh = refreshToken;
        _loaded = true;
        await js.InvokeVoidAsync("localStorage.setItem", AccessKey, accessToken);
        if (refreshToken is null)
            await js.InvokeVoidAsync("localStorage.removeItem", RefreshKey);
        else
            await js.InvokeVoidAsync("localStorage.setItem", RefreshKey, refreshToken);
    }

    public async Task ClearAsync()
    {
        _access = null;
        _refresh = null;
        _loaded = true;
        await js.InvokeVoidAsync("localStorage.removeItem", AccessKey);
        await js.InvokeVoidAsync("localStorage.removeItem", RefreshKey);
    }

    private async Task LoadAsync()
    {
        if (_loaded) return;
        _access = await js.InvokeAsync<string?>("localStorage.getItem", AccessKey);
        _refresh = await js.InvokeAsync<string?>("localStorage.getItem", RefreshKey);
        _loaded = true;
    }

    private bool IsExpired(string token) =>
        Jwt.ReadPayload(token) is { } payload
        && payload.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds)
        && DateTimeOffset.FromUnixTimeSeconds(seconds) - ExpirySkew <= time.GetUtcNow();
}
