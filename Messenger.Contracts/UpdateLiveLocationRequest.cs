namespace Messenger.Contracts;

/// <summary>A new position for a live location message, sent by its sharer while the share runs.</summary>
public sealed record UpdateLiveLocationRequest(double Latitude, double Longitude, double AccuracyM, DateTimeOffset RecordedAt);
