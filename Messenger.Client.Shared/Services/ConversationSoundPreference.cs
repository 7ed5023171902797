namespace Messenger.Client.Shared.Services;

/// <summary>
/// A conversation's stored sound mode and its optional temporary mute.
/// </summary>
public sealed record ConversationSoundPreference(ClientNotificationMode Mode, DateTimeOffset? MutedUntil)
{
    public bool IsTemporarilyMuted(DateTimeOffset now) => MutedUntil > now;
}
