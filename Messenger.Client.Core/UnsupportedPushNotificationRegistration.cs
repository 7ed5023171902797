namespace Messenger.Client.Core;

/// <summary>
/// Fallback for platforms without a native push token (the web). Messages are then presented by
/// the realtime path alone.
/// </summary>
public sealed class UnsupportedPushNotificationRegistration : IPushNotificationRegistration
{
    public bool IsSupported => false;
    public Task RegisterAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task UnregisterAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
