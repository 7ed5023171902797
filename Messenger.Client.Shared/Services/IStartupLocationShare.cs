using System.Security.Claims;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Optional one-shot device-location handoff at app launch.
/// </summary>
public interface IStartupLocationShare
{
    /// <summary>
    /// False means TryShareOnceAsync is expected to do nothing.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Takes the signed-in principal; cancellation defaults to none.
    /// </summary>
    Task TryShareOnceAsync(ClaimsPrincipal user, CancellationToken cancellationToken = default);
}

/// <summary>
/// Shell that hosts no device-location API; sharing is disabled and every
/// attempt completes without doing anything.
/// </summary>
public sealed class UnsupportedStartupLocationShare : IStartupLocationShare
{
    public bool IsEnabled => false;

    /// <summary>
    /// Ignores both the user and the token and completes at once.
    /// </summary>
    public Task TryShareOnceAsync(ClaimsPrincipal user, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
