namespace Messenger.Taxi.Contracts;

/// <summary>A line (queue) the driver may join.</summary>
public sealed record TaxiDriverAccessLineDto(Guid QueueId, string CityName, string QueueName);
