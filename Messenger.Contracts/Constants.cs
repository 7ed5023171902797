namespace Messenger.Contracts;

// Problem codes reported for sessions.
public static class SessionProblems
{
    /// <summary>
    /// These strings go over the wire and are matched by both client and server, so changing a
    /// value breaks whichever side still uses the old one.
    /// </summary>
    public const string Revoked = "session_revoked";
    public const string TooNew = "session_too_new";
    public const string IsCurrent = "session_is_current";
}

// Headers of the TUS upload protocol.
// One constant for both client and server.
public static class UploadHeaders
{
    // Where we're uploading from (on pause, to resume later).
    public const string Offset = "Upload-Offset";
}

// Types of group system events.
public static class SystemEvents
{
    /// <summary>
    /// Event type names are dot-namespaced under "group." and shared by client and server. Renaming
    /// one means events already sent no longer match this constant.
    /// </summary>
    public const string GroupCreated = "group.created";
    public const string MembersAdded = "group.members_added";
    public const string MemberRemoved = "group.member_removed";
    public const string MemberLeft = "group.member_left";
    public const string Renamed = "group.renamed";
    public const string PhotoChanged = "group.photo_changed";
    public const string PhotoRemoved = "group.photo_removed";
    public const string MessagePinned = "group.message_pinned";
    public const string CallStarted = "group.call_started";
    public const string CallEnded = "group.call_ended";
}
