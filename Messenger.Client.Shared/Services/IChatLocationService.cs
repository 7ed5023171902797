/*
 * Contract for a cancellable read of the current location sample, possibly null.
 */
namespace Messenger.Client.Shared.Services;

public interface IChatLocationService
{
    Task<ChatLocationSample?> GetCurrentAsync(CancellationToken cancellationToken = default);
}
