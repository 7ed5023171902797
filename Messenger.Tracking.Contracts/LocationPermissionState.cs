/*
 * Location permission levels, serialized by name; a field left unset defaults to Unknown (0).
 */
using System.Text.Json.Serialization;

namespace Messenger.Tracking.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LocationPermissionState
{
    Unknown = 0,
    Denied = 1,
    Foreground = 2,
    Background = 3,
}
