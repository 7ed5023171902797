using Messenger.Client.Core;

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
}
