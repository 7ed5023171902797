/*
 * Immutable record carrying one location fix together with the reporting device's platform, model,
 * OS and app versions.
 */
namespace Messenger.Tracking.Contracts;

public sealed record CurrentUserLocationRequest(
    ManagedDevicePlatform Platform,
    string DeviceName,
    string Model,
    string OsVersion,
    string AppVersion,
    DateTimeOffset RecordedAt,
    double Latitude,
    double Longitude,
    double AccuracyM,
    double? AltitudeM,
    double? SpeedMps,
    double? Heading);
