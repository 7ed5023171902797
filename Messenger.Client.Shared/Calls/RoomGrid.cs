namespace Messenger.Client.Shared.Calls;

// Pages the room's tiles: the grid shows `PageSize` at a time and the rest wait on later pages. The spotlight stands
// apart - pinned by default, it sits beside the grid rather than competing with it for a slot. The page size is the
// client's choice (§4); the server never learned about it. Pure: the room supplies the ordering it pages.
public sealed class RoomGrid
{
	public const int DefaultPageSize = 9;

	readonly int _pageSize;
	int _page;

	public RoomGrid(int pageSize = DefaultPageSize)
	{
		// Clamped to at least one so PageCount never divides by zero.
		_pageSize = Math.Max(1, pageSize);
	}

	public int Page => _page;
	public int PageSize => _pageSize;

	// A shared screen first, else whoever spoke last; never the user themselves, else nothing.
	public static RoomParticipant? Spotlight(IReadOnlyList<RoomParticipant> ordered)
		=> ordered.FirstOrDefault(x => x.IsSharingScreen && !x.IsSelf)
		   ?? ordered.FirstOrDefault(x => !x.IsSelf && x.LastSpokeAt > 0);

	/// <summary>
	/// Ceiling division with a floor of one page: 0 participants gives 1 page, 10 with size 9 gives
	/// 2.
	/// </summary>
	public int PageCount(int participants) => Math.Max(1, (participants + _pageSize - 1) / _pageSize);

	// A page that lapsed (somebody left, or the size changed) pulls back onto the last page that exists.
	public IReadOnlyList<RoomParticipant> Visible(IReadOnlyList<RoomParticipant> ordered)
	{
		// Clamping here, not in Next or Previous, means the stored page silently moves whenever
		// the roster shrinks.
		_page = Math.Clamp(_page, 0, PageCount(ordered.Count) - 1);
		return [.. ordered.Skip(_page * _pageSize).Take(_pageSize)];
	}

	// Wraps around - on a panel someone has to watch, a dead end after page one is the wall this exists to remove.
	public void Next(int participants) => _page = (_page + 1) % PageCount(participants);

	public void Previous(int participants)
	{
		var pages = PageCount(participants);
		// Adding pages before the modulo keeps the result non-negative: from page 0 of 3 this
		// lands on 2.
		_page = (_page - 1 + pages) % pages;
	}

	public void Reset() => _page = 0;
}
