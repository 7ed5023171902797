/*
 * Asks for a device's pending commands, capped at twenty by default.
 */
namespace Messenger.Tracking.Contracts;

public sealed record DeviceCommandPollRequest(
    Guid DeviceId,
    int MaxCommands = 20
);
