namespace Messenger.Contracts;

public record ThreadSummaryDto(int ReplyCount, DateTimeOffset? LatestReply, bool Participated);
public record ReactionDeltaDto(Guid ConversationId, Guid MessageId, string Emoji, Guid UserId, bool Added, int Count);
public record ReactionDto(Guid MessageId, string Emoji, int Count, bool Mine);
public record ReadReceiptDto(Guid ConversationId, Guid UserId, long Seq);
public record FullyReadMarkerDto(Guid ConversationId, long Seq);
public record ReadMarkersDto(long ReadReceiptSeq, long FullyReadSeq, long? OthersReadUpTo);
/// <summary>
/// Record equality compares Features by reference, so two capability objects with identical flags
/// are unequal unless they share the same dictionary instance.
/// </summary>
public record ServerCapabilitiesDto(int ApiVersion, IReadOnlyDictionary<string, bool> Features,
    MediaLimitsDto Media, SyncCapabilitiesDto Sync, bool ReadReceiptsVisible);
