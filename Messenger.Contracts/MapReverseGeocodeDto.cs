/*
 * Immutable record with an address and an attribution, either of which may be null.
 */
namespace Messenger.Contracts;

public sealed record MapReverseGeocodeDto(
    string? Address,
    string? Attribution
);
