/*
 * Immutable records for conversation data: group-call state, a profile that embeds its pinned
 * message, and requests to set a description or pin a message.
 */
namespace Messenger.Contracts;

public sealed record GroupCallDto(bool Active, int Participants, DateTimeOffset? StartedAt);

public sealed record ConversationProfileDto(Guid Id, string Type, string Title, string Description, string AvatarKey, int MemberCount, MessageDto PinnedMessage);
public sealed record SetConversationDescriptionRequest(string Description);
public sealed record PinMessageRequest(Guid MessageId);
public sealed record ConversationAvatarDto(string AvatarKey);
