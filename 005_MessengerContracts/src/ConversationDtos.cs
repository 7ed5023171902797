namespace Messenger.Contracts;

/// <summary>
/// New parameters go last with defaults, keeping existing positional constructions compiling.
/// </summary>
public record ConversationSummaryDto(
    Guid Id, string Type, string Title,
    string? LastMessage, DateTimeOffset? LastMessageAt,
    long Unread, Guid? OtherUserId, long UnreadMentions = 0,
    bool IsTitleGenerated = false,
    string? LastMessageType = null,
    string? LastMessageContentType = null);
public record HistoryVisibilityDto(string Visibility, long VisibleFromSeq);
