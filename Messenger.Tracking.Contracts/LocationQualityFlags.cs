/*
 * Bit flags for doubts about a location sample; combined values serialize to JSON as
 * comma-separated names, such as "MockProvider, LowAccuracy".
 */
using System;
using System.Text.Json.Serialization;

namespace Messenger.Tracking.Contracts;

[Flags]
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LocationQualityFlags
{
    None = 0,
    MockProvider = 1 << 0,
    ClockDrift = 1 << 1,
    LowAccuracy = 1 << 2,
    ImpossibleTravel = 1 << 3,
}
