/*
 * Two immutable positional records describe a taxi order for transfer, with the order optionally
 * embedding its driver's contact and vehicle details.
 */
namespace Messenger.Taxi.Contracts;

/// <summary>
/// Vehicle fields default to null, so callers may omit them.
/// </summary>
public sealed record TaxiOrderDriverDto(
    Guid DriverId,
    Guid UserId,
    string DisplayName,
    string Phone,
    string? VehicleDescription = null,
    string? VehiclePlate = null);

/// <summary>
/// Only parameters from ArrivingAt onward default to null; Driver, AcceptedAt, DestinationAddress
/// and Comment are nullable but must be passed.
/// </summary>
public sealed record TaxiOrderDto(
    Guid Id,
    Guid QueueId,
    string State,
    string PickupAddress,
    string? DestinationAddress,
    string? Comment,
    TaxiOrderDriverDto? Driver,
    DateTimeOffset CreatedAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? ArrivingAt = null,
    DateTimeOffset? ArrivedAt = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? ClosedAt = null,
    int? RatingScore = null,
    double? PickupLatitude = null,
    double? PickupLongitude = null,
    double? DriverLatitude = null,
    double? DriverLongitude = null,
    double? DestinationLatitude = null,
    double? DestinationLongitude = null,
    int? WaitingPlace = null,
    int? WaitingTotal = null);
