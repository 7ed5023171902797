namespace Messenger.Client.Shared.Services;

/// <summary>
/// What a system notification for a message shows. Tag is the conversation id ("D" format), so
/// tgNotifications.closeConversation can find the notification from the id alone.
/// </summary>
public sealed record IncomingMessagePresentation(string Title, string Body, string Tag, string Url);
