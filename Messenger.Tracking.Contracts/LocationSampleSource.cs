/*
 * Origin of a location sample, serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Messenger.Tracking.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LocationSampleSource
{
    Unknown = 0,
    Gps = 1,
    Network = 2,
    Passive = 3,
}
