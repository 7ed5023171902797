namespace Messenger.Client.Shared.Chat;

/// <summary>One opening of a thread; a reply page fetched for an older generation is stale.</summary>
public readonly record struct ThreadRequest(Guid RootId, int Generation);
