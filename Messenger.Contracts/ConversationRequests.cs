/*
 * Request bodies for renaming a conversation, adding members and editing a message.
 */
namespace Messenger.Contracts.Conversations;

public sealed record SetConversationTitleRequest(string Title);

public sealed record AddMembersRequest(IReadOnlyList<Guid> UserIds);

public sealed record EditMessageRequest(string Content);
