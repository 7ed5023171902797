namespace Messenger.Taxi.Contracts;

/// <summary>Lightweight notification that a personal taxi order assignment for some candidate employee(s) changed.</summary>
/// <param name="Reason">Free-form hint describing the change.</param>
public sealed record TaxiPersonalChangedDto(string Reason);
