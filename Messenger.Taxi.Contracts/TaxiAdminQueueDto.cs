namespace Messenger.Taxi.Contracts;

/// <summary>Admin view of one taxi queue.</summary>
public sealed record TaxiAdminQueueDto(
    Guid Id,
    string Code,
    string Name,
    int OfferTimeoutSeconds,
    decimal CommissionPercent,
    double? Latitude,
    double? Longitude,
    int ServiceRadiusM,
    long Sequence,
    int OnLine,
    int WaitingOrders,
    double? StandLatitude,
    double? StandLongitude,
    int StandRadiusM,
    int SearchTimeoutSeconds = 1800,
    string? CityCode = null,
    string? CityName = null);
