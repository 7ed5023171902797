/*
 * Value types that key a participant's video source and describe a quality change for that source.
 */
namespace Messenger.Client.Shared.Calls;

public readonly record struct RoomSubscriptionKey(string Identity, RoomVideoSource Source);

public readonly record struct RoomSubscriptionChange(
    string Identity,
    RoomVideoSource Source,
    RoomVideoQuality Quality);
