using System.Text.Json;

namespace Messenger.Contracts;

/// <summary>
/// One account-data entry. Null or undefined Content means the entry was deleted.
/// </summary>
public record AccountDataDto(string Type, JsonElement Content);

/// <summary>One account-data entry that belongs to a conversation.</summary>
public record ConversationAccountDataDto(Guid ConversationId, string Type, JsonElement Content);

/// <summary>Everything the account has stored, as GET /account_data returns it.</summary>
public record AccountDataSnapshotDto(
    IReadOnlyList<AccountDataDto> Global,
    IReadOnlyList<ConversationAccountDataDto> Conversations);
