namespace Messenger.Client.Shared.Calls;

/// <summary>A snapshot of the call state: status plus mute / video / reconnecting
/// indicators.</summary>
public readonly record struct CallStatusModel(
    CallState State,
    bool Video,
    bool Accepting,
    bool Muted,
    bool Reconnecting,
    bool EverConnected,
    TimeSpan Elapsed);
