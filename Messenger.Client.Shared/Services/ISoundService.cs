/*
 * Contract for loading and playing message, mention, ringtone and call-ended sounds, with queries
 * for mute state and page visibility.
 */
namespace Messenger.Client.Shared.Services;

public interface ISoundService
{
    Task EnsureLoadedAsync();
    Task PlayMessageInAsync();
    Task PlayMentionAsync();
    Task<bool> PlayRingtoneInAsync();
    Task StopRingtoneInAsync();
    Task PlayRingtoneOutAsync();
    Task StopRingtoneOutAsync();
    Task PlayCallEndedAsync();
    Task<bool> IsMutedAsync();
    Task SetMutedAsync(bool muted);
    Task<bool> IsPageVisibleAsync();
}
