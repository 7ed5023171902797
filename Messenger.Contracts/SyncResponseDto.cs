/*
 * Record holding a next-batch string, the conversation entries, and account data that defaults to
 * null.
 */
namespace Messenger.Contracts;

public record SyncResponseDto(
    string NextBatch,
    IReadOnlyList<SyncConversationDto> Conversations,
    IReadOnlyList<AccountDataDto>? AccountData = null);
