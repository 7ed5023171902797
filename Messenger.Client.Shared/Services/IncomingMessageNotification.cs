namespace Messenger.Client.Shared.Services;

/// <summary>
/// The rules that decide whether an inbound message alerts, and what its system notification says.
/// </summary>
public static class IncomingMessageNotification
{
    /// <summary>A hidden host leaves the alert to push when push is available.</summary>
    public static bool ShouldUseRealtimePresentation(bool hostVisible, bool pushSupported) =>
        hostVisible || !pushSupported;

    /// <summary>
    /// Own messages, call records and catch-up deliveries never alert, nor does a message in the
    /// conversation on screen.
    /// </summary>
    public static bool ShouldAlert(
        IncomingMessageSource source,
        bool isOwnMessage,
        bool isCall,
        Guid conversationId,
        Guid? activeConversationId,
        bool hostVisible) =>
        source == IncomingMessageSource.Realtime
        && !isOwnMessage
        && !isCall
        && !(hostVisible && conversationId == activeConversationId);

    public static IncomingMessagePresentation CreatePresentation(
        NotificationPreviewMode preview,
        Guid conversationId,
        bool? isGroup,
        string? conversationTitle,
        string? senderName,
        string messageType,
        string content,
        MessageNotificationKind kind,
        string? contentType)
    {
        var fact = kind == MessageNotificationKind.Mention ? "Упоминание" : "Новое сообщение";
        // A group is titled by the conversation and names the sender in the body; a direct chat
        // is titled by the sender.
        var title = preview == NotificationPreviewMode.Fact
            ? fact
            : (isGroup == true ? conversationTitle ?? senderName : senderName ?? conversationTitle) ?? fact;
        var body = preview switch
        {
            NotificationPreviewMode.Full => Label(messageType, content, contentType),
            NotificationPreviewMode.Sender => fact,
            _ => ""
        };
        if (preview != NotificationPreviewMode.Fact && isGroup == true && senderName is not null)
            body = $"{senderName}: {body}";
        return new IncomingMessagePresentation(title, body, conversationId.ToString("D"), $"/c/{conversationId:D}");
    }

    /// <summary>Text shows as written; other kinds get a label, as in the delete dialog.</summary>
    private static string Label(string messageType, string content, string? contentType) =>
        MessagePresentation.Kind(messageType, contentType) ?? content;
}
