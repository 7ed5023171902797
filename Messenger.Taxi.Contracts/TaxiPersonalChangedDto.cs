namespace Messenger.Taxi.Contracts;

/// <summary>Lightweight notification that the user's own taxi data changed.</summary>
/// <param name="Reason">Free-form hint describing the change.</param>
public sealed record TaxiPersonalChangedDto(string Reason);
