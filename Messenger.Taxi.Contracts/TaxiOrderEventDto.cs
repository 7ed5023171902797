namespace Messenger.Taxi.Contracts;

/// <summary>
/// One entry in a taxi order's audit timeline.
/// </summary>
/// <param name="Kind">Identifier of the event.</param>
/// <param name="Details">
/// Optional, human-readable extra context;
/// <see langword="null"/> when the event carries none.
/// </param>
/// <param name="ActorUserId">
/// Who caused the event, when known; <see langword="null"/> otherwise.
/// </param>
/// <param name="At">When the event happened.</param>
public sealed record TaxiOrderEventDto(
    string Kind,
    string? Details,
    Guid? ActorUserId,
    DateTimeOffset At);
