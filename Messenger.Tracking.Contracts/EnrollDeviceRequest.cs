/*
 * Enrolls a device by code; model, OS and app versions are optional.
 */
namespace Messenger.Tracking.Contracts;

public sealed record EnrollDeviceRequest(
    string EnrollmentCode,
    ManagedDevicePlatform Platform,
    string DeviceName,
    string? Model,
    string? OsVersion,
    string? AppVersion
);
