using Messenger.Client.Core;

namespace Messenger.Client.Shared.Calls;

// Holds an Accept/Decline chosen before the page could act on it, consumed once when the room connects: the first
// launch option, or a desktop banner's action delivered while the call window was closed. The session does not outlive
// the incoming ring an answer belongs to, so a remembered action carries its call id and lapses after a ring's lifetime.
public sealed class PendingCallAction
{
	/// <summary>
	/// Seventy seconds is the window a remembered answer stays usable, measured from Remember's
	/// timestamp to Take's.
	/// </summary>
	static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(70);
	CallNotificationAction? _action;
	string? _callId;
	DateTimeOffset _at;

	public void Remember(CallNotificationAction action, string callId, DateTimeOffset at)
	{
		_action = action;
		_callId = callId;
		_at = at;
	}

	public CallNotificationAction? Take(string callId, DateTimeOffset now)
	{
		// A different call id leaves the stored action in place, so an unrelated ring cannot
		// consume an answer meant for another call.
		if (_action is not { } action || !string.Equals(_callId, callId, StringComparison.Ordinal))
		{
			return null;
		}

		// Cleared before the age check, so a stale action is dropped rather than retried on the
		// next Take.
		_action = null;
		_callId = null;
		// Inclusive bound: an action remembered at 10s is still honoured at exactly 80s, and null
		// at 80.001s.
		return now - _at <= Lifetime ? action : null;
	}

	// The startup URI serves both the room route and the suite's External Activated entry, so it can carry an action
	// that was never delivered anywhere. Keep it tied to the call it names: without that, an accept lingering from a
	// previous launch answers whatever ring arrives first; once the ring has lapsed it survives a route decline as stale.
	public static (CallNotificationAction Action, string CallId)? FromStartupUri(Uri uri)
	{
		if (string.IsNullOrEmpty(uri.Query))
		{
			return null;
		}

		string? action = null;
		string? callId = null;
		foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			var separator = pair.IndexOf('=', StringComparison.Ordinal);
			var key = separator < 0 ? pair : pair[..separator];
			// A bare key with no '=' yields an empty value, which ParseAction must turn into None
			// for the pair to be rejected.
			var value = separator < 0 ? "" : Uri.UnescapeDataString(pair[(separator + 1)..]);
			if (string.Equals(key, "call-action", StringComparison.Ordinal))
			{
				action = value;
			}
			else if (string.Equals(key, "call-id", StringComparison.Ordinal))
			{
				callId = value;
			}
		}

		var parsed = IncomingCallNotification.ParseAction(action);
		// Both parts are required; an action without a call id is discarded rather than held for
		// any call.
		return !string.IsNullOrWhiteSpace(callId) && parsed != CallNotificationAction.None ? (parsed, callId) : null;
	}
}
