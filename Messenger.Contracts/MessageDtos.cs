/*
 * Immutable records describing a message and its optional relation, reaction and thread
 * aggregations, mentions, media, location and service card; MessagePageDto wraps a list of
 * messages.
 */
using System.Text.Json;

namespace Messenger.Contracts;

/// <summary>
/// Everything from ContentType on has a default, so older positional constructions still compile
/// and omitted details stay null or false.
/// </summary>
public record MessageDto(
    Guid Id,
    Guid ConversationId,
    Guid SenderId,
    long Seq,
    string Content,
    DateTimeOffset CreatedAt,
    string Type,
    string? FileName,
    long? FileSize,
    DateTimeOffset? EditedAt,
    string? ContentType = null,
    DateTimeOffset? DeletedAt = null,
    MessageRelationDto? Relation = null,
    MessageAggregationsDto? Aggregations = null,
    bool MentionsEveryone = false,
    IReadOnlyList<Guid>? MentionedUserIds = null,
    MediaMetadataDto? Media = null,
    LocationMessageDto? Location = null,
    ServiceCardDto? Card = null);

/// <summary>
/// Payload stays an unparsed JsonElement, so its shape is not fixed here.
/// </summary>
public sealed record ServiceCardDto(string Kind, JsonElement Payload);

/// <summary>
/// Start and End are nullable string markers around Chunk.
/// </summary>
public record MessagePageDto(IReadOnlyList<MessageDto> Chunk, string? Start, string? End);

public record MessageRelationDto(string Type, Guid TargetId, Guid? ThreadRootId);

public record MessageAggregationsDto(
    IReadOnlyList<ReactionDto> Reactions,
    ThreadSummaryDto? Thread);
