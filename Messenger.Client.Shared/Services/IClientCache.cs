/*
 * Declares the client's local cache contract, initialised with a user id. It stores the profile,
 * contact directory, conversation summaries, and per-conversation messages, read markers and
 * reactions. Each kind of data has a getter paired with a save, upsert, delete or clear method.
 */
using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

public static class ClientCacheLimits
{
    /// <summary>
    /// Message cap per conversation: ten times the 500-message default page of GetMessagesAsync,
    /// since 10 × 500 = 5000.
    /// </summary>
    public const int MessagesPerConversation = 5000;
}

public interface IClientCache
{
    Task InitAsync(Guid userId);
    Task<CachedProfile?> GetProfileAsync();
    Task SaveProfileAsync(CachedProfile profile);
    Task<CachedContactDirectory?> GetContactDirectoryAsync();
    Task SaveContactDirectoryAsync(CachedContactDirectory directory);
    Task ClearContactDirectoryAsync();
    Task<IReadOnlyList<ConversationSummaryDto>> GetConversationsAsync();
    Task SaveConversationsAsync(IReadOnlyList<ConversationSummaryDto> list);
    Task<IReadOnlyList<MessageDto>> GetMessagesAsync(Guid conversationId, int take = 500, long? beforeSeq = null);
    Task UpsertMessagesAsync(Guid conversationId, IEnumerable<MessageDto> messages);
    Task DeleteMessageAsync(Guid conversationId, Guid messageId);
    Task<ReadMarkersDto?> GetReadMarkersAsync(Guid conversationId);
    Task SaveReadMarkersAsync(Guid conversationId, ReadMarkersDto markers);
    Task<IReadOnlyList<ReactionDto>> GetReactionsAsync(Guid conversationId);
    Task SaveReactionsAsync(Guid conversationId, IReadOnlyList<ReactionDto> reactions);
    Task ClearAsync();
}
