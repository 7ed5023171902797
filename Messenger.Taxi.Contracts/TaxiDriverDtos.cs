/*
 * Immutable records that carry a taxi offer and an order's addresses, passenger contact and
 * timestamps, with value-based equality; every coordinate is optional and defaults to null, so
 * callers can pass addresses alone.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiOfferDto(
    Guid Id,
    Guid OrderId,
    string PickupAddress,
    string DestinationAddress,
    string Comment,
    DateTimeOffset OfferedAt,
    DateTimeOffset ExpiresAt,
    double? PickupLatitude = null,
    double? PickupLongitude = null,
    double? DestinationLatitude = null,
    double? DestinationLongitude = null);

/// <summary>
/// State is plain text rather than an enum, and AcceptedAt is the only timestamp that must be given
/// positionally, though it may itself be null.
/// </summary>
public sealed record TaxiDriverOrderDto(
    Guid OrderId,
    string State,
    string PickupAddress,
    string DestinationAddress,
    string Comment,
    string PassengerName,
    string PassengerPhone,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? ArrivingAt = null,
    DateTimeOffset? ArrivedAt = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? ClosedAt = null,
    double? PickupLatitude = null,
    double? PickupLongitude = null,
    double? DestinationLatitude = null,
    double? DestinationLongitude = null,
    Guid? PassengerUserId = null);
