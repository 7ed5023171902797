using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>Shows the total of unread messages over the chat list on the app badge.</summary>
public sealed class UnreadCountService : IDisposable
{
    private readonly IAppBadgeService _badge;
    private readonly ConversationStore _store;
    private long _shown;

    public UnreadCountService(IAppBadgeService badge, ConversationStore store)
    {
        _badge = badge;
        _store = store;
        _store.Changed += OnStoreChanged;
    }

    private void OnStoreChanged() => _ = ShowAsync(_store.Items.Sum(c => Math.Max(c.Unread, 0)));

    /// <summary>Resets the badge, at sign-out.</summary>
    public Task ClearAsync()
    {
        _shown = 0;
        return _badge.SetCountAsync(0);
    }

    private async Task ShowAsync(long total)
    {
        // The badge is only touched when the total moves.
        if (total == _shown) return;
        _shown = total;
        try { await _badge.SetCountAsync(total); }
        catch { }
    }

    public void Dispose() => _store.Changed -= OnStoreChanged;
}
