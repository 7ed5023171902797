namespace Messenger.Client.Shared.Calls;

// The who-is-here list every call must carry (§2), as a plain value the UI renders. It exists apart from the room's
// signalling for the same reason RoomSubscriptions does: whether somebody is present must not depend on whether they
// are currently sending video. Pure - no Channels, no LiveKit types.
public sealed class RoomRoster
{
	readonly Dictionary<string, RoomParticipant> _participants = new(StringComparer.Ordinal);
	long _order;
	long _speechTick;

	public int Count => _participants.Count;
	/// <summary>
	/// Assumes at most one self entry; with more, the first in dictionary order wins.
	/// </summary>
	public RoomParticipant? Self => _participants.Values.FirstOrDefault(x => x.IsSelf);

	// Isolating outranks speaking: being on a tile nobody can see is the one failure this client exists to prevent, so
	// no level of speech outranks a shared screen or the speaker. The user is last, as LiveKit leaves them.
	public IReadOnlyList<RoomParticipant> Ordered =>
		[.. _participants.Values
			.OrderByDescending(x => x.IsSharingScreen)
			.ThenByDescending(x => x.IsSelf ? 0 : x.LastSpokeAt)
			.ThenBy(x => x.IsSelf)
			.ThenBy(x => x.Order)];

	public RoomParticipant? Find(string identity) => _participants.GetValueOrDefault(identity);

	// Joining is idempotent - a second ParticipantConnected (or ours, replayed on reconnect) neither duplicates nor
	// resets how the tile was ordered.
	public RoomParticipant Join(string identity, string name, bool isSelf = false)
	{
		if (_participants.TryGetValue(identity, out var existing))
		{
			// An empty name on a repeat join keeps the known name, and IsSelf only ever turns on,
			// never off.
			var merged = existing with { Name = string.IsNullOrEmpty(name) ? existing.Name : name, IsSelf = existing.IsSelf || isSelf };
			_participants[identity] = merged;
			return merged;
		}

		// Order is taken from a counter that never resets, even on Clear, so rejoining tiles sort
		// after everyone already present.
		var participant = new RoomParticipant(identity, name, isSelf, ++_order, false, false, false, false, 0);
		_participants[identity] = participant;
		return participant;
	}

	public bool Leave(string identity) => _participants.Remove(identity);

	public void SetMedia(string identity, bool? hasVideo = null, bool? hasAudio = null, bool? isSharingScreen = null)
	{
		// Media for an unknown identity creates a nameless participant, so track events arriving
		// before the connect event are not lost.
		var current = _participants.GetValueOrDefault(identity) ?? Join(identity, string.Empty);
		_participants[identity] = current with
		{
			HasVideo = hasVideo ?? current.HasVideo,
			HasAudio = hasAudio ?? current.HasAudio,
			IsSharingScreen = isSharingScreen ?? current.IsSharingScreen
		};
	}

	public void SetSpeaking(IEnumerable<string> speaking)
	{
		var loudest = speaking.ToHashSet(StringComparer.Ordinal);
		// One tick per update, shared by everyone who starts speaking in it, so simultaneous speakers
		// tie and fall back to join order.
		var tick = ++_speechTick;
		// Iterates a copy because every entry is reassigned inside the loop.
		foreach (var (identity, participant) in _participants.ToList())
		{
			var nowSpeaking = loudest.Contains(identity);
			// Stamped when speech starts, not when LiveKit's periodic notification confirms it: stamping late would record
			// the beginning of every sentence at the moment it ended, and the grid would promote across itself mid-sentence.
			_participants[identity] = participant with { IsSpeaking = nowSpeaking, LastSpokeAt = nowSpeaking && !participant.IsSpeaking ? tick : participant.LastSpokeAt };
		}
	}

	public void Clear() => _participants.Clear();
}
