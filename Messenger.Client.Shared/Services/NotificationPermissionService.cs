using Messenger.Client.Core;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Owns the one cross-page permission snapshot and its explicit re-checks.
/// Deliberately not polling: supplementary surfaces should be able to show a current cached
/// state when the user opens them without paying browser work in the background.
/// </summary>
public sealed class NotificationPermissionService : IDisposable
{
    private readonly ISystemNotificationService _notifications;
    private readonly IPushNotificationRegistration _pushNotifications;

    public NotificationPermissionService(
        ISystemNotificationService notifications,
        IPushNotificationRegistration pushNotifications)
    {
        _notifications = notifications;
        _pushNotifications = pushNotifications;
        // This subscription keeps the service referenced by the notification source until Dispose
        // detaches it.
        _notifications.PermissionChanged += OnPermissionChanged;
    }

    /// <summary>The last observed status; null until the first deliberate refresh/request.</summary>
    public NotificationPermissionStatus? LastKnown { get; private set; }

    public bool CanOpenSettings => _notifications.CanOpenSettings;

    public event Action<NotificationPermissionStatus>? Changed;

    public async Task<NotificationPermissionStatus> RefreshAsync(
        CancellationToken cancellationToken = default)
    {
        var permission = await _notifications.GetPermissionAsync();

        // Publish the permission state immediately for fast UI. Registration can
        // run the platform service-worker/push upgrade, which is allowed to be slower.
        Publish(new NotificationPermissionStatus(permission, _pushNotifications.IsSupported));
        if (permission == SystemNotificationPermission.Granted)
            await _pushNotifications.RegisterAsync(cancellationToken);
        // Second publish after registration raises Changed only if the status differs from the
        // first one.
        return Publish(new NotificationPermissionStatus(permission, _pushNotifications.IsSupported));
    }

    /// <summary>Prompt only after an explicit user action.</summary>
    public async Task<NotificationPermissionStatus> RequestAsync(
        CancellationToken cancellationToken = default)
    {
        var permission = await _notifications.RequestPermissionAsync();
        // Unlike RefreshAsync, this publishes once, only after any registration finishes.
        if (permission == SystemNotificationPermission.Granted)
            await _pushNotifications.RegisterAsync(cancellationToken);
        return Publish(new NotificationPermissionStatus(permission, _pushNotifications.IsSupported));
    }

    public Task OpenSettingsAsync() => _notifications.OpenSettingsAsync();

    private NotificationPermissionStatus Publish(NotificationPermissionStatus status)
    {
        // Records compare by value, so Changed fires only when Permission or PushConnected
        // differs; the first publish always fires because LastKnown starts null.
        var changed = LastKnown != status;
        LastKnown = status;
        if (changed)
            Changed?.Invoke(status);
        return status;
    }

    /// <summary>
    /// Fire-and-forget; ApplyExternalChangeAsync catches its own exceptions, so none escape the
    /// event handler.
    /// </summary>
    private void OnPermissionChanged() => _ = ApplyExternalChangeAsync();

    private async Task ApplyExternalChangeAsync()
    {
        try
        {
            var permission = await _notifications.GetPermissionAsync();
            // An external change before any refresh still runs RefreshAsync, because LastKnown is
            // null.
            if (LastKnown is not null && LastKnown.Permission == permission)
                return;
            await RefreshAsync();
        }
        catch
        {
            // Keep the last good state; a later foreground RefreshAsync/Request can reconcile it.
        }
    }

    public void Dispose()
        => _notifications.PermissionChanged -= OnPermissionChanged;
}

/// <summary>App-level system-notification state used by both Chats and Settings.</summary>
public sealed record NotificationPermissionStatus(
    SystemNotificationPermission Permission,
    bool PushConnected);
