namespace Messenger.Contracts.Reactions;

/// <summary>Toggles the caller's reaction with this emoji on a message.</summary>
public sealed record ReactionRequest(string Emoji);
