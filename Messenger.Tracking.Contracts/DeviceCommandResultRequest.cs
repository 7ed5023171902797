/*
 * Reports a device's outcome for one command; code and message may be null.
 */
namespace Messenger.Tracking.Contracts;

public sealed record DeviceCommandResultRequest(
    Guid DeviceId,
    DeviceCommandResultStatus Status,
    string? ResultCode,
    string? Message
);
