namespace Messenger.Client.Core;

/// <summary>How much an OS notification reveals.</summary>
public enum NotificationPreviewMode
{
    /// <summary>Show the sender and text preview.</summary>
    Full,
    /// <summary>Show sender identity but not the message text.</summary>
    Sender,
    /// <summary>Show only the fact of a new message.</summary>
    Fact
}

/// <summary>Which delivered messages may be shown in a platform notification.</summary>
public enum ClientNotificationMode
{
    /// <summary>Use the client's global notification mode.</summary>
    Inherit,
    /// <summary>Show for every message.</summary>
    All,
    /// <summary>Show only messages that mention the current account.</summary>
    Mentions,
    /// <summary>Show no notification.</summary>
    None
}
