using Messenger.Client.Core;
using Messenger.Client.Shared.Services;

namespace Messenger.Client.Shared.Calls;

public static class IncomingCallNotification
{
	/// <summary>
	/// The action word of a call notification button or startup link; null, empty or unknown
	/// words are None.
	/// </summary>
	public static CallNotificationAction ParseAction(string? action) => action?.Trim().ToLowerInvariant() switch
	{
		"accept" => CallNotificationAction.Accept,
		"reject" or "decline" => CallNotificationAction.Reject,
		_ => CallNotificationAction.None
	};

	/// <summary>
	/// The system notification of a ring: titled by the caller, its body the ring's status line;
	/// an empty Url only brings the page forward.
	/// </summary>
	public static IncomingCallPresentation CreatePresentation(string callerName, string callId, bool video) =>
		new(callerName, CallStatus.Text(new CallStatusModel(CallState.Ringing, video, false, false, false, false, TimeSpan.Zero)), callId, "");
}
