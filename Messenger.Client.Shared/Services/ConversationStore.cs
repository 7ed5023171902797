using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// The signed-in user's chat list as last known: filled by the list from the cache and the
/// server, kept current by <see cref="CacheUpdater"/>, read by the filter bar and the alerts.
/// </summary>
public sealed class ConversationStore
{
    // Replaced whole on each change, so a reader never sees a list mid-update.
    private IReadOnlyList<ConversationSummaryDto> _items = [];

    public IReadOnlyList<ConversationSummaryDto> Items => _items;

    public event Action? Changed;

    public ConversationSummaryDto? GetById(Guid id) => _items.FirstOrDefault(c => c.Id == id);

    /// <summary>Takes the list in the order given (the server's, newest activity first).</summary>
    public void Set(IEnumerable<ConversationSummaryDto> items)
    {
        _items = items.ToList();
        Changed?.Invoke();
    }

    /// <summary>
    /// A new row, or one with a new last message, moves to the top; any other change keeps its
    /// place.
    /// </summary>
    public void Upsert(ConversationSummaryDto summary)
    {
        var held = GetById(summary.Id);
        if (held is not null && held.LastMessageAt == summary.LastMessageAt)
            Set(_items.Select(c => c.Id == summary.Id ? summary : c));
        else
            Set(_items.Where(c => c.Id != summary.Id).Prepend(summary));
    }

    public void Remove(Guid id) => Set(_items.Where(c => c.Id != id));

    public void Clear() => Set([]);
}
