namespace Messenger.Client.Shared.Services;

public static class NotificationReconciliation
{
    /// <summary>
    /// A left conversation or one with nothing unread has its notifications closed; an unknown
    /// unread count keeps them.
    /// </summary>
    public static bool ShouldClose(bool left, long? unread) => left || unread <= 0;
}
