using System;

namespace Messenger.Client.Core;

/// <summary>
/// Flags, so one value can request several kinds of tracking work at once.
/// </summary>
[Flags]
public enum TrackingWork
{
    /// <summary>
    /// Zero means no work is requested.
    /// </summary>
    None = 0,
    Heartbeat = 1 << 0,
    Commands = 1 << 1,
    Flush = 1 << 2,
}

/// <summary>Emphasis level for a message notification.</summary>
public enum MessageNotificationKind { Message, Mention }

/// <summary>The actions available on an incoming-call notification.</summary>
public enum CallNotificationAction { None, Accept, Reject }
