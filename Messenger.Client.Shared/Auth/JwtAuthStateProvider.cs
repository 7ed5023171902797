using System.Security.Claims;
using Messenger.Client.Core;
using Microsoft.AspNetCore.Components.Authorization;

namespace Messenger.Client.Shared.Auth;

/// <summary>
/// The signed-in user as the stored access token says: its JWT payload becomes the claims
/// (`sub` is the user id), and no token means anonymous. The accessor renews an expired token
/// first, so the startup splash stays up until that is settled.
/// </summary>
public sealed class JwtAuthStateProvider(ITokenStore tokens) : AuthenticationStateProvider
{
    private static readonly AuthenticationState Anonymous = new(new ClaimsPrincipal(new ClaimsIdentity()));

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var token = await tokens.GetAccessTokenAsync();
        if (string.IsNullOrWhiteSpace(token) || Jwt.ReadPayload(token) is not { } payload)
            return Anonymous;
        var identity = new ClaimsIdentity(Jwt.Claims(payload), "jwt", "name", "role");
        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    /// <summary>Tells the app that the tokens changed (sign-in or sign-out).</summary>
    public void NotifyChanged() => NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
}
