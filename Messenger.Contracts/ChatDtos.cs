namespace Messenger.Contracts.Chats;

/// <summary>The direct chat with a user, new or existing, and that user's phone.</summary>
public sealed record StartDirectResponse(Guid Id, string? PhoneNumber);

public sealed record CreatedConversationDto(Guid Id);
