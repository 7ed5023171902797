namespace Messenger.Taxi.Contracts;

/// <summary>
/// Admin view of a taxi order with lifecycle timestamps.
/// </summary>
public sealed record TaxiAdminOrderDto(
    Guid Id,
    Guid QueueId,
    string State,
    string Source,
    string PickupAddress,
    string DestinationAddress,
    string PassengerName,
    string PassengerPhone,
    string? DriverName,
    string? DriverPhone,
    DateTimeOffset CreatedAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? ClosedAt);
