using System.Net;
using Messenger.Client.Core;

namespace Messenger.Client.Shared.Auth;

/// <summary>
/// Talks to the auth service about sessions: trades a refresh token (or the web's HttpOnly cookie)
/// for a new access token, and revokes a session. It has its own HttpClient without the bearer
/// and agreement handlers, so the token accessor can use it without a dependency cycle.
/// </summary>
public sealed class TokenRefresher(HttpClient http, IAuthEndpointProvider endpoints)
{
    /// <summary>Web refresh: the browser sends the HttpOnly cookie, no body.</summary>
    public Task<TokenRefreshAttempt> RefreshFromCookieAsync() =>
        SendRefreshAsync(new HttpRequestMessage(HttpMethod.Post, "/auth/refresh"));

    /// <summary>Refresh with the stored refresh token (native clients).</summary>
    public Task<TokenRefreshAttempt> RefreshAsync(string refreshToken) =>
        SendRefreshAsync(new HttpRequestMessage(HttpMethod.Post, $"{endpoints.BasePath}/refresh")
        {
            Content = JsonContent.Create(new RefreshTokenRequest(refreshToken))
        });

    /// <summary>Revokes the given refresh token. Never throws: sign-out goes on offline.</summary>
    public Task LogoutAsync(string refreshToken) =>
        SendLogoutAsync(new HttpRequestMessage(HttpMethod.Post, $"{endpoints.BasePath}/logout")
        {
            Content = JsonContent.Create(new RefreshTokenRequest(refreshToken))
        });

    /// <summary>Revokes the cookie session when no refresh token is stored. Never throws.</summary>
    public Task LogoutAsync() => SendLogoutAsync(new HttpRequestMessage(HttpMethod.Post, "/auth/logout"));

    private async Task<TokenRefreshAttempt> SendRefreshAsync(HttpRequestMessage request)
    {
        try
        {
            using var response = await http.SendAsync(request);
            // Only a definite answer about the tokens counts as a reject; server errors may pass.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                or HttpStatusCode.BadRequest)
                return TokenRefreshAttempt.Rejected;
            if (!response.IsSuccessStatusCode) return TokenRefreshAttempt.Unavailable;
            var tokens = await response.Content.ReadFromJsonAsync<AuthTokenResponse>();
            return string.IsNullOrWhiteSpace(tokens?.AccessToken)
                ? TokenRefreshAttempt.Rejected
                : new TokenRefreshAttempt(TokenRefreshStatus.Success, tokens.AccessToken, tokens.RefreshToken);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return TokenRefreshAttempt.Unavailable;
        }
    }

    private async Task SendLogoutAsync(HttpRequestMessage request)
    {
        try { using var _ = await http.SendAsync(request); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }
}
