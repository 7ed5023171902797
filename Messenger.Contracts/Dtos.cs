/*
 * Records that carry data between client and server for contacts, push tests, threads, reactions,
 * read positions and server capabilities; ContactDto extends UserDto with presence and an optional
 * contact name.
 */
using System;

namespace Messenger.Contracts;

// ---- Users --------------------------------------------------------------- //

// A contact is a user with presence.
public sealed record ContactDto(
    Guid Id, string Username, string DisplayName, string? Bio, string? AvatarKey,
    string? Phone, bool Online, DateTimeOffset LastSeenAt, string? ContactName = null)
    : UserDto(Id, Username, DisplayName, Bio, AvatarKey, Phone);

public sealed record AddContactRequest(string Phone, string? Name);

// ---- Push ---------------------------------------------------------------- //

public sealed record TestPushDto(bool TransportEnabled, int Devices);

public record ThreadSummaryDto(int ReplyCount, DateTimeOffset? LatestReply, bool Participated);
/// <summary>
/// One user's emoji change on one message, with Added telling addition from removal, alongside a
/// Count.
/// </summary>
public record ReactionDeltaDto(Guid ConversationId, Guid MessageId, string Emoji, Guid UserId, bool Added, int Count);
public record ReactionDto(Guid MessageId, string Emoji, int Count, bool Mine);
public record ReadReceiptDto(Guid ConversationId, Guid UserId, long Seq);
public record FullyReadMarkerDto(Guid ConversationId, long Seq);
/// <summary>
/// Read receipt and fully-read positions are separate sequence numbers; OthersReadUpTo may be null.
/// </summary>
public record ReadMarkersDto(long ReadReceiptSeq, long FullyReadSeq, long? OthersReadUpTo);
/// <summary>
/// Features maps each feature name to an on or off flag.
/// </summary>
public record ServerCapabilitiesDto(int ApiVersion, IReadOnlyDictionary<string, bool> Features,
    MediaLimitsDto Media, SyncCapabilitiesDto Sync, bool ReadReceiptsVisible);
