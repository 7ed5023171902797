namespace Messenger.Taxi.Contracts;

/// <summary>Lightweight notification that a queue sequence advanced.</summary>
/// <param name="QueueId">Queue identifier.</param>
/// <param name="Sequence">New strictly increasing sequence value.</param>
public sealed record TaxiQueueChangedDto(Guid QueueId, long Sequence);
