using Messenger.Client.Core;

namespace Messenger.Client.Shared.Services;

/// <summary>This device's UI preferences; setting one raises <see cref="Changed"/>.</summary>
public sealed class UiPreferences
{
    private bool _isSoundMuted;
    private NotificationPreviewMode _notificationPreview = NotificationPreviewMode.Full;

    public event Action? Changed;

    /// <summary>Mutes the message sounds of the whole app.</summary>
    public bool IsSoundMuted
    {
        get => _isSoundMuted;
        set { _isSoundMuted = value; Changed?.Invoke(); }
    }

    /// <summary>How much a message notification shows.</summary>
    public NotificationPreviewMode NotificationPreview
    {
        get => _notificationPreview;
        set { _notificationPreview = value; Changed?.Invoke(); }
    }
}
