/*
 * Record for one conversation in a sync result, whose account data defaults to null when omitted.
 */
namespace Messenger.Contracts;

public record SyncConversationDto(
    Guid Id,
    ConversationSummaryDto Summary,
    IReadOnlyList<MessageDto> Messages,
    bool Limited,
    string? PrevBatch,
    bool Left,
    IReadOnlyList<AccountDataDto>? AccountData = null);
