/*
 * Contract for fetching a user's avatar URL, possibly null, and invalidating it.
 */
namespace Messenger.Client.Shared.Services;

public interface IAvatarService
{
    Task<string?> GetAvatarUrlAsync(Guid userId);
    void Invalidate(Guid userId);
}
