namespace Messenger.Client.Shared.Services;

/// <summary>
/// One position fix of this device: coordinates, accuracy radius in metres and when it was taken.
/// </summary>
public sealed record ChatLocationSample(double Latitude, double Longitude, double AccuracyM, DateTimeOffset RecordedAt);
