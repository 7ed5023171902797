/*
 * Platforms of a managed device, serialized to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Messenger.Tracking.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ManagedDevicePlatform
{
    Android = 0,
    Windows = 1,
    IOS = 2,
    MacOS = 3,
}
