/*
 * Immutable positional records carry the input for creating a taxi queue and for changing its
 * dispatch timing, service area and stand, plus a city view; each change request carries a Reason
 * string.
 */
using System;

namespace Messenger.Taxi.Contracts;

/// <summary>
/// Callers that omit the last three arguments get a 1800-second search timeout and null city code
/// and name.
/// </summary>
public sealed record CreateTaxiQueueRequest(
    string Code,
    string Name,
    int OfferTimeoutSeconds,
    decimal CommissionPercent,
    double? Latitude,
    double? Longitude,
    int ServiceRadiusM,
    string Reason,
    int SearchTimeoutSeconds = 1800,
    string? CityCode = null,
    string? CityName = null);

public sealed record SetTaxiQueueDispatchRequest(
    int OfferTimeoutSeconds,
    int SearchTimeoutSeconds,
    string Reason);

public sealed record SetTaxiQueueAreaRequest(
    double? Latitude,
    double? Longitude,
    int ServiceRadiusM,
    string Reason);

public sealed record SetTaxiQueueStandRequest(
    double? Latitude,
    double? Longitude,
    int StandRadiusM,
    string Reason);

/// <summary>
/// Coordinates may be null, as in the request records.
/// </summary>
public sealed record TaxiCityDto(
    Guid Id,
    string Code,
    string Name,
    double? Latitude,
    double? Longitude,
    int ServiceRadiusM,
    string? CityCode = null,
    string? CityName = null);
