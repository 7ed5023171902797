using System.Security.Claims;

namespace Messenger.Client.Shared.Services;

public interface IStartupLocationShare
{
    bool IsEnabled { get; }

    /// <summary>
    /// Takes the signed-in principal; cancellation defaults to none.
    /// </summary>
    Task TryShareOnceAsync(
        ClaimsPrincipal user,
        CancellationToken cancellationToken = default);
}
