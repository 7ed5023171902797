namespace Messenger.Client.Shared.Services;

/// <summary>
/// What a system notification for an incoming call shows; CallId lets it be closed later.
/// </summary>
public sealed record IncomingCallPresentation(string Title, string Body, string CallId, string Url);
