using System.Text.Json.Serialization;

namespace Messenger.Contracts;

/// <summary>
/// New parameters go last with defaults, keeping existing positional constructions compiling.
/// JSON reads through the primary constructor, the one on the wire.
/// </summary>
[method: JsonConstructor]
public record ConversationSummaryDto(
    Guid Id, string Type, string Title,
    string? LastMessage, DateTimeOffset? LastMessageAt,
    long Unread, Guid? OtherUserId, long UnreadMentions = 0,
    bool IsTitleGenerated = false,
    string? LastMessageType = null,
    string? LastMessageContentType = null,
    string? OtherUserPhone = null)
{
    /// <summary>
    /// A local row for a chat the server has just opened, before the list holds it. The last
    /// sender and the muted flag have no field on the wire and are not kept; the activity time
    /// stands in for the last message time, so the new chat sorts first.
    /// </summary>
    public ConversationSummaryDto(Guid id, string? title, bool isTitleGenerated, long unread,
        string? lastMessage, string? lastMessageType, Guid lastSenderId, long unreadMentions, bool muted,
        DateTimeOffset lastActivityAt, bool isGroup, Guid? otherUserId, string? otherUserPhone)
        : this(id, isGroup ? "Group" : "Direct", title ?? "", lastMessage, lastActivityAt, unread, otherUserId,
            unreadMentions, isTitleGenerated, lastMessageType, null, otherUserPhone)
    {
    }
}
public record HistoryVisibilityDto(string Visibility, long VisibleFromSeq);
