/*
 * Contract for setting the application badge to a long count.
 */
namespace Messenger.Client.Shared.Services;

public interface IAppBadgeService
{
    Task SetCountAsync(long count);
}
