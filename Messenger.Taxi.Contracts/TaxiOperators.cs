/*
 * Immutable request payloads for creating, editing, enabling, deleting and password-resetting taxi
 * operators, and for granting and toggling their scopes; each carries an optional Reason.
 */
namespace Messenger.Taxi.Contracts;

public sealed record CreateTaxiOperatorRequest(
    string Username,
    string FirstName,
    string LastName,
    string? Email,
    string Phone,
    string Role,
    string? Reason
);

public sealed record UpdateTaxiOperatorRequest(
    string FirstName,
    string LastName,
    string? Email,
    string Phone,
    string Role,
    string? Reason
);

public sealed record SetTaxiOperatorEnabledRequest(
    bool Enabled,
    string? Reason
);

public sealed record DeleteTaxiOperatorRequest(
    string? Reason
);

public sealed record ResetTaxiOperatorPasswordRequest(
    string? Reason
);

/// <summary>
/// Only this request carries a user id, given as UserId, and QueueId may be null.
/// </summary>
public sealed record GrantTaxiOperatorScopeRequest(
    Guid UserId,
    string CityCode,
    Guid? QueueId,
    string? Reason
);

public sealed record SetTaxiOperatorScopeStatusRequest(
    bool Active,
    string? Reason
);
