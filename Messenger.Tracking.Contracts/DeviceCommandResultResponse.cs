/*
 * Confirms a command result with its status and completion time.
 */
namespace Messenger.Tracking.Contracts;

public sealed record DeviceCommandResultResponse(
    Guid CommandId,
    DeviceCommandResultStatus Status,
    DateTimeOffset CompletedAt
);
