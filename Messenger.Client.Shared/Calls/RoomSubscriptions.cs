namespace Messenger.Client.Shared.Calls;

// The per-panel rules from §4, as pure state: decides what each remote track should be subscribed to and at what size,
// and reports only what changed since the last plan (every quality change is a keyframe). The room owns the LiveKit
// publications; this knows nothing about them.
public sealed class RoomSubscriptions
{
	Dictionary<RoomSubscriptionKey, RoomVideoQuality> _current = new();

	public IReadOnlyDictionary<RoomSubscriptionKey, RoomVideoQuality> Current => _current;

	public IReadOnlyList<RoomSubscriptionChange> Plan(IReadOnlyList<RoomParticipant> visible, RoomParticipant? spotlight)
	{
		Dictionary<RoomSubscriptionKey, RoomVideoQuality> next = new();

		// Every panel that exists is visible, and a camera tile costs next to nothing (177x101, a few fps) - until it
		// has a video track, which is none at all until its owner opens the camera.
		foreach (var participant in visible)
		{
			// Only tiles already on the page are considered; off-page participants get no
			// subscription at all.
			if (!participant.IsSelf && participant.HasVideo)
			{
				next[new RoomSubscriptionKey(participant.Identity, RoomVideoSource.Camera)] = RoomVideoQuality.Low;
			}
		}

		// The spotlight gets the bitrate. A shared screen is the single track the client sends at full resolution - it just
		// propagates the source canvas (§5) - and makes a web tab readable (§4).
		if (spotlight is not null && !spotlight.IsSelf)
		{
			// Screen and camera are separate keys, so a spotlighted sharer keeps a Low camera tile
			// alongside the High screen.
			if (spotlight.IsSharingScreen)
			{
				next[new RoomSubscriptionKey(spotlight.Identity, RoomVideoSource.Screen)] = RoomVideoQuality.High;
			}
			else if (spotlight.HasVideo)
			{
				// Overwrites the Low entry the loop may have added for the same camera, upgrading
				// rather than duplicating it.
				next[new RoomSubscriptionKey(spotlight.Identity, RoomVideoSource.Camera)] = RoomVideoQuality.High;
			}
		}

		List<RoomSubscriptionChange> changes = [];
		foreach (var (key, quality) in next)
		{
			// Only new keys or changed qualities are reported, so an unchanged plan returns an
			// empty list.
			if (!_current.TryGetValue(key, out var existing) || existing != quality)
			{
				changes.Add(new RoomSubscriptionChange(key.Identity, key.Source, quality));
			}
		}

		// Anything that no longer has a publication - the sender went off screen, stopped sharing, left - comes off.
		foreach (var key in _current.Keys)
		{
			if (!next.ContainsKey(key))
			{
				// None marks an unsubscribe; these are appended after all upgrades in the returned
				// list.
				changes.Add(new RoomSubscriptionChange(key.Identity, key.Source, RoomVideoQuality.None));
			}
		}

		// Replaced wholesale, so Current always reflects exactly the last plan.
		_current = next;
		return changes;
	}

	public void Clear() => _current = new();
}
