/*
 * Kinds of device command, serialized to JSON by name rather than number.
 */
using System.Text.Json.Serialization;

namespace Messenger.Tracking.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeviceCommandType
{
    RefreshPolicy = 0,
    RequestLocation = 1,
    Logout = 2,
    LockApp = 3,
    WipeAppData = 4,
}
