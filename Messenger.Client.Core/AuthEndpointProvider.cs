/*
 * Stores a base path with every trailing slash removed, so "/auth//" becomes "/auth".
 */
namespace Messenger.Client.Core;

public sealed class AuthEndpointProvider : IAuthEndpointProvider
{
    public AuthEndpointProvider(string basePath)
    {
        BasePath = basePath.TrimEnd('/');
    }

    public string BasePath { get; }
}
