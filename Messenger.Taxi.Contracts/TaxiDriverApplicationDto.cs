/*
 * A flat snapshot of one driver application, with applicant, queue, licence, vehicle and review
 * details.
 */
namespace Messenger.Taxi.Contracts;

/// <summary>
/// Status is a string, not an enum; ReviewedAt may be null, while SubmittedAt is required.
/// </summary>
public sealed record TaxiDriverApplicationDto(
    Guid Id,
    Guid UserId,
    string DisplayName,
    string Phone,
    Guid QueueId,
    string CityName,
    string QueueName,
    string DriverLicenseNumber,
    string VehicleMake,
    string VehicleModel,
    string VehicleColor,
    string VehiclePlate,
    string Status,
    DateTimeOffset SubmittedAt,
    DateTimeOffset? ReviewedAt,
    string ReviewReason);
