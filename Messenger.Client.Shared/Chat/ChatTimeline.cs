using Messenger.Contracts;

namespace Messenger.Client.Shared.Chat;

/// <summary>
/// One chat's known message set, kept ordered by <c>Seq</c>, together with the
/// replies of the currently open thread.
/// </summary>
public sealed class ChatTimeline
{
    private readonly List<MessageDto> _messages = [];
    private readonly List<MessageDto> _threadReplies = [];
    private readonly HashSet<Guid> _countedThreadReplies = [];
    private Guid selfId;
    private int _threadGeneration;

    public ChatTimeline(Guid selfId) => this.selfId = selfId;

    public IReadOnlyList<MessageDto> Messages => _messages;

    /// <summary>Loaded replies of the open thread, oldest first. Empty when closed.</summary>
    public IReadOnlyList<MessageDto> ThreadReplies => _threadReplies;

    /// <summary>The message whose thread is open, or <see langword="null"/> when closed.</summary>
    /// <remarks>Kept as data rather than a flag so reconciliation can refresh it.</remarks>
    public MessageDto? ThreadRoot { get; private set; }

    /// <summary>
    /// The open thread's root id; a thread opened from a reply whose root is not loaded has that
    /// reply as ThreadRoot.
    /// </summary>
    private Guid? OpenThreadId => ThreadRoot is { } open ? open.Relation?.ThreadRootId ?? open.Id : null;

    public bool IsEmpty => _messages.Count == 0;

    public long? OldestSeq => _messages.Count == 0 ? null : _messages.Min(x => x.Seq);
    public long? NewestSeq => _messages.Count == 0 ? null : _messages.Max(x => x.Seq);

    /// <remarks>
    /// The newest sequence among the timeline and, while a thread is open,
    /// its loaded replies.
    /// </remarks>
    public long? NewestVisibleSeq
    {
        get
        {
            var root = NewestSeq;
            var thread = ThreadRoot is not null && _threadReplies.Count != 0
                ? _threadReplies.Max(x => x.Seq)
                : (long?)null;
            // Null only when both the timeline and the open thread's replies are empty.
            return root is null ? thread : thread is null ? root : Math.Max(root.Value, thread.Value);
        }
    }

    public bool Contains(Guid messageId) => _messages.Exists(x => x.Id == messageId);

    public MessageDto? Find(Guid messageId) =>
        _messages.Find(x => x.Id == messageId)
        ?? _threadReplies.Find(x => x.Id == messageId);

    public int IndexOf(Guid messageId) => _messages.FindIndex(x => x.Id == messageId);

    /// <summary>
    /// Add a loaded batch of messages, skipping those already held (one received live while the
    /// batch was read); thread replies only update their roots' summaries.
    /// </summary>
    public void Load(IEnumerable<MessageDto> messages)
    {
        var replies = new List<MessageDto>();
        foreach (var message in messages)
            if (SkipThreadReply(message))
                replies.Add(message);
            else if (!Contains(message.Id))
                _messages.Add(message);
        Sort(_messages);
        ReconcileThreadSummaries(replies);
    }

    /// <summary>
    /// Add a newly visible message. Returns false for a message already held, which
    /// is how a rejoin overlap or a send echoed back on SSE is recognised.
    /// </summary>
    public bool Append(MessageDto message)
    {
        if (Contains(message.Id)) return false;
        _messages.Add(message);
        Sort(_messages);
        return true;
    }

    /// <summary>Reflect a changed message and return whether it was held.</summary>
    public bool Replace(MessageDto message)
    {
        var index = _messages.FindIndex(x => x.Id == message.Id);
        if (index < 0) return false;
        _messages[index] = message;
        return true;
    }

    /// <summary>Drop a message from the timeline and from the open thread.</summary>
    public void Remove(Guid messageId)
    {
        _messages.RemoveAll(x => x.Id == messageId);
        _threadReplies.RemoveAll(x => x.Id == messageId);
    }

    /// <summary>Merge a page of older or newer history; returns whether anything new arrived.</summary>
    public bool AddRange(IEnumerable<MessageDto> page)
    {
        var added = false;
        var replies = new List<MessageDto>();
        foreach (var message in page)
        {
            if (Contains(message.Id)) continue;
            // Thread replies never enter the main list; they only update their roots' summaries.
            if (SkipThreadReply(message)) { replies.Add(message); continue; }
            _messages.Add(message);
            added = true;
        }
        // Sorting runs only when something was added, because the list is already in order
        // otherwise.
        if (added) Sort(_messages);
        ReconcileThreadSummaries(replies);
        return added;
    }

    private bool SkipThreadReply(MessageDto message)
    {
        if (message.Relation?.ThreadRootId is null) return false;
        _countedThreadReplies.Add(message.Id);
        return true;
    }

    /// <summary>Apply a reconnect delta of already-decrypted messages.</summary>
    /// <remarks>Deleted messages are removed, thread replies go to their thread, known
    /// messages are replaced. Returns whether a genuinely new message was added.</remarks>
    public bool ApplyDelta(IEnumerable<MessageDto> delta)
    {
        var added = false;
        foreach (var message in delta)
        {
            if (message.DeletedAt is not null) { Remove(message.Id); continue; }
            // A reply in a delta updates its root's summary and the open thread and never joins
            // the main timeline.
            if (message.Relation?.ThreadRootId is { } rootId) { AddThreadReply(rootId, message); continue; }
            // Known messages are swapped in place and do not count as new.
            if (Replace(message)) continue;
            _messages.Add(message);
            added = true;
        }
        Sort(_messages);
        return added;
    }

    /// <summary>
    /// Authoritative reconciliation against a freshly fetched page. Items inside the
    /// fresh page's sequence range are replaced wholesale, so a message that is no longer
    /// in that range is not left behind in the visible timeline. Messages outside the
    /// range are kept; an empty page drops everything. Returns the removed ids so the UI
    /// can release decrypted-text caches.
    /// </summary>
    public IReadOnlyList<Guid> Reconcile(IReadOnlyList<MessageDto> fresh)
    {
        var freshIds = fresh.Select(x => x.Id).ToHashSet();
        List<Guid> stale;
        if (fresh.Count == 0)
        {
            // An empty page has no range, so every held message is treated as stale.
            stale = _messages.ConvertAll(x => x.Id);
        }
        else
        {
            var first = fresh.Min(f => f.Seq);
            var last = fresh.Max(f => f.Seq);
            // Only held messages whose Seq falls inside the fresh page's range and that the page
            // lacks count as stale; those outside the range are kept.
            stale = _messages.Where(x => x.Seq >= first && x.Seq <= last && !freshIds.Contains(x.Id))
                             .Select(x => x.Id).ToList();
        }
        // Stale ids are removed before the fresh items are merged, so a message that left the
        // range cannot survive the merge.
        foreach (var id in stale) _messages.RemoveAll(x => x.Id == id);
        // Thread replies stay out of the main list, as in Load, and only update their roots.
        var replies = new List<MessageDto>();
        foreach (var message in fresh)
            if (SkipThreadReply(message)) replies.Add(message);
            else if (!Replace(message)) _messages.Add(message);
        Sort(_messages);
        ReconcileThreadSummaries(replies);
        return stale;
    }

    public MessageDto? AddThreadReply(Guid rootId, MessageDto reply)
    {
        if (OpenThreadId == rootId)
        {
            // A reply already shown is swapped for its newer form (an edit); a new one is added.
            var held = _threadReplies.FindIndex(x => x.Id == reply.Id);
            if (held >= 0) _threadReplies[held] = reply;
            else
            {
                _threadReplies.Add(reply);
                Sort(_threadReplies);
            }
        }
        // The set records every reply already counted, so an echo of one already held by a load,
        // page or delta returns null and does not raise the count again.
        if (!_countedThreadReplies.Add(reply.Id)) return null;
        var index = _messages.FindIndex(x => x.Id == rootId);
        if (index < 0) return null;

        var root = _messages[index];
        var thread = root.Aggregations?.Thread;
        var updated = root with
        {
            Aggregations = new MessageAggregationsDto(
                root.Aggregations?.Reactions ?? [],
                new ThreadSummaryDto(
                    (thread?.ReplyCount ?? 0) + 1,
                    reply.CreatedAt,
                    thread?.Participated == true || reply.SenderId == selfId)),
        };
        _messages[index] = updated;
        if (OpenThreadId == rootId) ThreadRoot = updated;
        return updated;
    }

    /// <summary>Point the panel at a thread and forget the previous one's replies.</summary>
    /// <remarks>
    /// The root is the clicked message's own root when it is one, so opening a thread
    /// from any of its replies lands on the same conversation everyone else sees.
    /// </remarks>
    public ThreadRequest OpenThread(MessageDto clicked)
    {
        var rootId = clicked.Relation?.ThreadRootId ?? clicked.Id;
        ThreadRoot = _messages.Find(x => x.Id == rootId) ?? clicked;
        _threadReplies.Clear();
        // Each opening bumps the generation, so a reply page fetched for an earlier thread is
        // recognised as out of date in FillThread.
        return new ThreadRequest(rootId, ++_threadGeneration);
    }

    public bool IsCurrent(ThreadRequest request) =>
        ThreadRoot is not null && request.Generation == _threadGeneration;

    public bool FillThread(ThreadRequest request, IEnumerable<MessageDto> replies)
    {
        var current = IsCurrent(request);
        // The replies are materialised once because they are walked here and again by the summary
        // update.
        var page = replies as IReadOnlyCollection<MessageDto> ?? replies.ToList();
        foreach (var reply in page)
        {
            // Replies are marked as counted even when the thread is no longer current, so later
            // echoes of them are not counted again.
            _countedThreadReplies.Add(reply.Id);
            if (current && !_threadReplies.Exists(x => x.Id == reply.Id))
                _threadReplies.Add(reply);
        }
        // The root's summary is updated from the page even for an out-of-date request, since the
        // replies are still valid for that root.
        ReconcileThreadSummary(request.RootId, page);
        if (current) Sort(_threadReplies);
        return current;
    }

    public void CloseThread()
    {
        ThreadRoot = null;
        _threadReplies.Clear();
        // Bumping the generation makes any outstanding request fail IsCurrent after the thread is
        // closed.
        _threadGeneration++;
    }

    private void ReconcileThreadSummaries(IEnumerable<MessageDto> replies)
    {
        foreach (var group in replies
            .Where(x => x.Relation?.ThreadRootId is not null)
            .GroupBy(x => x.Relation!.ThreadRootId!.Value))
            ReconcileThreadSummary(group.Key, group.ToList());
    }

    /// <summary>
    /// Merges a page of replies into the root's summary without counting a reply twice; returns
    /// null when the page is empty or the root is not in the timeline.
    /// </summary>
    private MessageDto? ReconcileThreadSummary(
        Guid rootId, IReadOnlyCollection<MessageDto> replies)
    {
        if (replies.Count == 0) return null;
        var index = _messages.FindIndex(x => x.Id == rootId);
        if (index < 0) return null;

        var root = _messages[index];
        var thread = root.Aggregations?.Thread;
        var distinctReplies = replies.DistinctBy(x => x.Id).ToList();
        var summarizedThrough = thread?.LatestReply;
        // A page that reaches back to the saved latest reply overlaps the summary, so only replies
        // after it are new. A page lying wholly after it may skip replies, so its count is not
        // trusted and the saved count stands.
        var pageLowerBoundCanExtendSummary = summarizedThrough is null ||
            distinctReplies.Any(x => x.CreatedAt <= summarizedThrough.Value);
        // Example: saved count 3 through 10:00, page with 10:00, 10:05 and 10:07 gives max(3 + 2,
        // 3) = 5.
        var replyCount = pageLowerBoundCanExtendSummary
            ? Math.Max((thread?.ReplyCount ?? 0) + distinctReplies.Count(x =>
                    summarizedThrough is null || x.CreatedAt > summarizedThrough.Value),
                distinctReplies.Count)
            : thread!.ReplyCount;
        var latestReply = distinctReplies.Max(x => x.CreatedAt);
        // The latest reply time never moves backwards when an older page arrives.
        if (thread?.LatestReply is { } savedLatestReply && savedLatestReply > latestReply)
            latestReply = savedLatestReply;
        var participated = thread?.Participated == true
            || distinctReplies.Any(x => x.SenderId == selfId);
        // Returning the unchanged root avoids a needless new record when nothing differs.
        if (thread is not null
            && thread.ReplyCount == replyCount
            && thread.LatestReply == latestReply
            && thread.Participated == participated)
            return root;

        var updated = root with
        {
            Aggregations = new MessageAggregationsDto(
                root.Aggregations?.Reactions ?? [],
                new ThreadSummaryDto(replyCount, latestReply, participated)),
        };
        _messages[index] = updated;
        if (OpenThreadId == rootId) ThreadRoot = updated;
        return updated;
    }

    /// <summary>
    /// Kept in ascending Seq order, so index order matches display order.
    /// </summary>
    private static void Sort(List<MessageDto> messages) => messages.Sort((a, b) => a.Seq.CompareTo(b.Seq));
}
