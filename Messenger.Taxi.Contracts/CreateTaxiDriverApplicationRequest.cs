/*
 * Body of a driver application for one queue, with licence and vehicle details.
 */
namespace Messenger.Taxi.Contracts;

public sealed record CreateTaxiDriverApplicationRequest(
    Guid QueueId,
    string DriverLicenseNumber,
    string VehicleMake,
    string VehicleModel,
    string VehicleColor,
    string VehiclePlate);
