/*
 * Outcome of a device command, written to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace Messenger.Tracking.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeviceCommandResultStatus
{
    Completed = 0,
    Failed = 1,
}
