/*
 * Device tracking modes, serialized to JSON as names, not numbers.
 */
using System.Text.Json.Serialization;

namespace Messenger.Tracking.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeviceTrackingState
{
    Disabled = 0,
    Foreground = 1,
    Background = 2,
    Paused = 3,
}
