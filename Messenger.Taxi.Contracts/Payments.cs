/*
 * Immutable records describing a driver account with its ledger entries, a request to record a
 * payment, and a user matched by phone.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiDriverAccountDto(
    Guid DriverId,
    string DisplayName,
    decimal Balance,
    IReadOnlyList<TaxiLedgerEntryDto> Entries);

public sealed record TaxiLedgerEntryDto(
    string Kind,
    decimal Amount,
    Guid? OrderId,
    string? Comment,
    DateTimeOffset At);

/// <summary>
/// OperationId defaults to null, so callers may omit it.
/// </summary>
public sealed record RecordTaxiPaymentRequest(
    decimal Amount,
    string Reason,
    Guid? OperationId = null);

public sealed record TaxiUserByPhoneDto(
    Guid UserId,
    string DisplayName,
    string? Phone);
