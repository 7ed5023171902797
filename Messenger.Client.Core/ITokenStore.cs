using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Persists client authentication tokens between runs.</summary>
public interface ITokenStore : IAccessTokenAccessor
{
    /// <summary>Returns the stored access token.</summary>
    Task<string?> GetCachedAccessTokenAsync();

    /// <summary>Returns the stored refresh token.</summary>
    Task<string?> GetRefreshTokenAsync();
    /// <summary>
    /// Both tokens are stored together so the pair stays consistent. The refresh token is null on
    /// the web, where it lives in an HttpOnly cookie.
    /// </summary>
    Task SetTokensAsync(string accessToken, string? refreshToken);
    /// <summary>
    /// Removes both tokens, leaving the client without stored credentials.
    /// </summary>
    Task ClearAsync();
}
