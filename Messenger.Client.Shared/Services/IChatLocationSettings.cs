/*
 * Contract for checking whether location settings can be opened, and opening them.
 */
namespace Messenger.Client.Shared.Services;

public interface IChatLocationSettings
{
    bool CanOpen { get; }
    Task OpenAsync();
}
