/*
 * Immutable records carrying operator city and queue scopes, taxi order creation requests and
 * direction choices.
 */
using System;

namespace Messenger.Taxi.Contracts;

public sealed record TaxiOperatorScopeDto(Guid Id, Guid UserId, string CityCode, string CityName, Guid? QueueId, string? QueueName, bool Active, DateTimeOffset GrantedAt);
/// <summary>
/// Every parameter after Comment defaults to null, so callers may leave out direction, request id
/// and both coordinate pairs.
/// </summary>
public sealed record CreateTaxiOrderRequest(Guid QueueId, string PickupAddress, string DestinationAddress, string? Comment, Guid? DirectionId = null, Guid? RequestId = null, double? PickupLatitude = null, double? PickupLongitude = null, double? DestinationLatitude = null, double? DestinationLongitude = null);
public sealed record TaxiDirectionDto(Guid Id, string Name);
