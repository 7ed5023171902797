/*
 * Defines system notification access: permission state with a change event, opening settings, and
 * showing message and incoming-call notifications, each of which returns a bool. Notifications
 * close per conversation, per call id or all at once, and a call handler receiving two strings can
 * be registered. ShowAsync defaults to silent, while ShowIncomingCallAsync needs the flag passed.
 */
using Messenger.Client.Core;

namespace Messenger.Client.Shared.Services;

public enum SystemNotificationPermission
{
    Unsupported,
    Default,
    Granted,
    Denied
}

public interface ISystemNotificationService
{
    bool UsesPlatformSound { get; }
    bool CanOpenSettings { get; }

    event Action? PermissionChanged;

    Task<SystemNotificationPermission> GetPermissionAsync();
    Task<SystemNotificationPermission> RequestPermissionAsync();
    Task OpenSettingsAsync();

    Task<bool> ShowAsync(IncomingMessagePresentation notification, bool silent = true);
    Task<bool> ShowIncomingCallAsync(IncomingCallPresentation notification, bool silent);
    Task CloseConversationAsync(Guid conversationId);
    Task CloseIncomingCallAsync(string callId);
    Task CloseAllAsync();

    Task RegisterCallHandlerAsync(Func<string, string, Task> handler);
    Task UnregisterCallHandlerAsync();
}
