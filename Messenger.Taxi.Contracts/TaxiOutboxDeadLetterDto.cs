namespace Messenger.Taxi.Contracts;

/// <summary>
/// One quarantined taxi outbox item.
/// </summary>
public sealed record TaxiOutboxDeadLetterDto(
    Guid Id,
    string Channel,
    Guid OrderId,
    int Attempts,
    string LastError,
    DateTimeOffset CreatedAt,
    DateTimeOffset FailedAt);
