/*
 * Immutable record pairing a sequence number with a server timestamp; value equality compares
 * both.
 */
namespace Messenger.Tracking.Contracts;

public sealed record CurrentUserLocationResponse(
    long Sequence,
    DateTimeOffset ServerTime);
