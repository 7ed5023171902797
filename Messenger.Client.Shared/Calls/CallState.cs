/*
 * Enumerations for call progress, direct versus room activity, incoming-call decisions, and room
 * video source and quality.
 */
namespace Messenger.Client.Shared.Calls;

public enum CallState
{
    Idle,
    Calling,
    Ringing,
    Connecting,
    Connected
}

public enum CallActivityKind
{
    Direct,
    Room
}

public enum IncomingCallDecision
{
    Duplicate,
    Ignore,
    Busy,
    Ring
}

public enum RoomVideoSource
{
    Camera,
    Screen
}

public enum RoomVideoQuality
{
    None,
    Low,
    High
}
