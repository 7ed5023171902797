/*
 * Declares the calls the server makes on a chat client: new, edited and deleted messages,
 * reactions, read receipts and fully-read markers, presence, typing and conversation changes. Some
 * calls carry a full DTO, while ReactionsChanged and ConversationUpdated pass only a conversation
 * id.
 */
namespace Messenger.Contracts;

/// <summary>Вызовы сервера к клиенту чата.</summary>
public interface IChatClient
{
    Task ReceiveMessage(MessageDto message);

    Task PresenceChanged(Guid userId, bool online);

    Task UserTyping(Guid conversationId, Guid userId);

    Task MessageEdited(MessageDto message);

    Task MessageDeleted(Guid conversationId, Guid messageId);

    Task ReactionChanged(ReactionDeltaDto delta);

    Task ReadReceiptChanged(ReadReceiptDto receipt);
    Task FullyReadChanged(FullyReadMarkerDto marker);

    Task ConversationChanged(ConversationSummaryDto summary);
    Task ReactionsChanged(Guid conversationId);

    Task ConversationUpdated(Guid conversationId);
}
