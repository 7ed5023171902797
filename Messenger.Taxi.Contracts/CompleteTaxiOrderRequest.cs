namespace Messenger.Taxi.Contracts;

/// <summary>
/// Request to mark an in-progress ride as completed.
/// </summary>
/// <param name="Fare">Final agreed fare.</param>
public sealed record CompleteTaxiOrderRequest(decimal Fare);
