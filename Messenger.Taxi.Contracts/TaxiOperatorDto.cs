/*
 * Immutable records describing a taxi operator user, plus results that carry a temporary password,
 * either together with the created operator or on its own.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiOperatorDto(
    Guid UserId,
    string Username,
    string? FirstName,
    string? LastName,
    string? Email,
    string? Phone,
    string Role,
    bool Enabled,
    DateTimeOffset? CreatedAt);

public sealed record TaxiOperatorCreatedDto(
    TaxiOperatorDto Operator,
    string TemporaryPassword);

public sealed record TaxiOperatorPasswordDto(string TemporaryPassword);
