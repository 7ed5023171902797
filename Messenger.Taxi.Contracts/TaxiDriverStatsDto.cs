/*
 * Immutable per-driver row of the shift report's Drivers list, holding offer outcome counts,
 * revenue and an optional rating.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiDriverStatsDto(
    Guid DriverId,
    string DisplayName,
    int Accepted,
    int Declined,
    int Expired,
    decimal Revenue,
    double? AverageRating);
