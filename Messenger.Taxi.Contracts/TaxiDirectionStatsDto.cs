/*
 * Immutable per-direction row of the shift report's Directions list, holding order count and
 * revenue.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiDirectionStatsDto(
    Guid DirectionId,
    string Name,
    int Orders,
    decimal Revenue);
