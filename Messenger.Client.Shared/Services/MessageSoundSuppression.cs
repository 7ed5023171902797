namespace Messenger.Client.Shared.Services;

/// <summary>
/// Lets one sound through per window: a sound acquired within the window of the last one is
/// suppressed.
/// </summary>
public sealed class MessageSoundSuppression(TimeSpan window)
{
    private DateTimeOffset? _last;

    public bool TryAcquire(DateTimeOffset now)
    {
        if (now - _last < window) return false;
        _last = now;
        return true;
    }
}
