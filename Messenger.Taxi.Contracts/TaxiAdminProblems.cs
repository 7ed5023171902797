/*
 * Immutable records carry a driver's admin view, with optional queue placement and vehicle
 * details.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiAdminDriverDto(
    Guid Id,
    Guid UserId,
    string DisplayName,
    string Phone,
    string Status,
    DateTimeOffset CreatedAt,
    TaxiDriverLineDto? OnLine,
    IReadOnlyList<TaxiDriverAccessLineDto>? AllowedLines = null,
    string? VehicleDescription = null,
    string? VehiclePlate = null);

/// <summary>
/// These records enforce no range on Position or State values.
/// </summary>
public sealed record TaxiDriverLineDto(Guid QueueId, string QueueName, int Position, string State);
