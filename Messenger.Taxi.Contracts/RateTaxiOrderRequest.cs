namespace Messenger.Taxi.Contracts;

/// <summary>
/// Request to rate a completed ride.
/// </summary>
/// <param name="Score">1–5 star rating.</param>
/// <param name="Comment">Optional comment.</param>
public sealed record RateTaxiOrderRequest(int Score, string? Comment);
