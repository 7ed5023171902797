/*
 * Immutable record for one uploaded location sample, with its sequence, optional battery level,
 * source and permission state; IsMockProvider defaults to false.
 */
namespace Messenger.Tracking.Contracts;

public sealed record LocationSampleUpload(
    long Sequence,
    DateTimeOffset RecordedAt,
    double Latitude,
    double Longitude,
    double AccuracyM,
    double? AltitudeM,
    double? SpeedMps,
    double? Heading,
    int? BatteryPercent,
    LocationSampleSource Source,
    LocationPermissionState PermissionState,
    bool IsMockProvider = false);
