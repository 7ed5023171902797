/*
 * Lists the commands handed to a polling device, stamped with the server's clock.
 */
namespace Messenger.Tracking.Contracts;

public sealed record DeviceCommandPollResponse(
    DateTimeOffset ServerTime,
    IReadOnlyList<DeviceCommandDto> Commands
);

/// <summary>
/// Describes one command with its idempotency key, expiry and delivery attempt count.
/// </summary>
public sealed record DeviceCommandDto(
    Guid Id,
    Guid IdempotencyKey,
    DeviceCommandType Type,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    int DeliveryAttempts
);
