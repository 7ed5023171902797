namespace Messenger.Taxi.Contracts;

/// <summary>
/// Request to cancel a taxi order owned by the caller.
/// </summary>
/// <param name="Reason">Optional human-readable reason.</param>
public sealed record CancelTaxiOrderRequest(string? Reason);
