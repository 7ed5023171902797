/*
 * Immutable records that carry taxi trip history pages and dispatcher order requests; they hold
 * data only, with no logic of their own.
 */
namespace Messenger.Taxi.Contracts;

/// <summary>
/// Most trip details are nullable, while the ids, service name, state and creation time are always
/// present.
/// </summary>
public sealed record TaxiTripHistoryItemDto(
    Guid OrderId,
    Guid QueueId,
    string? CityName,
    string ServiceName,
    string State,
    string? PickupAddress,
    string? DestinationAddress,
    string? Comment,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ClosedAt,
    decimal? Fare,
    int? RatingScore,
    string? DriverName,
    string? VehicleDescription,
    string? VehiclePlate,
    string? PassengerName,
    double? PickupLatitude,
    double? PickupLongitude,
    double? DestinationLatitude,
    double? DestinationLongitude);

public sealed record TaxiTripHistoryPageDto(
    IReadOnlyList<TaxiTripHistoryItemDto> Items,
    int Page,
    bool HasMore);

/// <summary>
/// DirectionId and RequestId default to null, so callers may omit them.
/// </summary>
public sealed record CreateDispatcherOrderRequest(
    Guid QueueId,
    string PassengerName,
    string PassengerPhone,
    string PickupAddress,
    string DestinationAddress,
    string Comment,
    string Reason,
    Guid? DirectionId = null,
    Guid? RequestId = null);
