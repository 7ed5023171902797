namespace Messenger.Contracts;

/// <summary>
/// Payload of a location chat message.
///
/// Coordinates are WGS84 degrees. AccuracyM is the radius of uncertainty
/// reported by the OS at capture time, in meters. RecordedAt is the device
/// timestamp.
///
/// Version is the schema version; bump when adding optional fields.
/// </summary>
public sealed record LocationMessageDto(
    int Version,
    double Latitude,
    double Longitude,
    double AccuracyM,
    DateTimeOffset RecordedAt,
    DateTimeOffset? LiveUntil = null,
    DateTimeOffset? StoppedAt = null)
{
    /// <summary>
    /// The record never fills Version from this constant; callers must pass it explicitly when
    /// constructing a payload.
    /// </summary>
    public const int CurrentVersion = 1;
}
