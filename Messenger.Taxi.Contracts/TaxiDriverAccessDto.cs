/*
 * Describes a user's taxi driver access: registration, status, lines and any pending application.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiDriverAccessDto(
    bool Registered,
    string Status,
    IReadOnlyList<TaxiDriverAccessLineDto> Lines,
    TaxiDriverApplicationDto? Application = null);
