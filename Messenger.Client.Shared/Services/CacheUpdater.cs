/*
 * Subscribes handlers to ChatClient and SyncClient events, each writing into IClientCache,
 * ConversationStore or ReadMarkerCache. Start and Reset pair up around a signed-in session. Each
 * cache write is fire-and-forget through BestEffortAsync, so a failure never reaches the event
 * raiser.
 */
using Messenger.Client.Core;
using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Keeps the offline cache and the chat list current from hub pushes and catch-up sync, so a
/// reload shows what was seen live. Works with an uninitialised cache too (its writes are
/// dropped).
/// </summary>
public sealed class CacheUpdater(
    ChatClient chat,
    SyncClient sync,
    IClientCache cache,
    ReadMarkerCache readMarkers,
    ConversationStore store)
{
    /// <summary>
    /// Guards against double subscription, which would make each event write twice.
    /// </summary>
    private bool _started;

    /// <summary>Subscribes once; every Home calls it.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        chat.MessageReceived += OnMessage;
        chat.MessageEdited += OnMessage;
        chat.MessageDeleted += OnMessageDeleted;
        chat.ConversationChanged += OnConversationChanged;
        chat.ReadReceiptChanged += OnReadReceiptChanged;
        chat.FullyReadChanged += OnFullyReadChanged;
        sync.ConversationSynced += OnConversationSynced;
        sync.ConversationLeft += OnConversationLeft;
    }

    /// <summary>Unsubscribes, at sign-out; a later Start subscribes again.</summary>
    public void Reset()
    {
        if (!_started) return;
        _started = false;
        chat.MessageReceived -= OnMessage;
        chat.MessageEdited -= OnMessage;
        chat.MessageDeleted -= OnMessageDeleted;
        chat.ConversationChanged -= OnConversationChanged;
        chat.ReadReceiptChanged -= OnReadReceiptChanged;
        chat.FullyReadChanged -= OnFullyReadChanged;
        sync.ConversationSynced -= OnConversationSynced;
        sync.ConversationLeft -= OnConversationLeft;
    }

    /// <summary>
    /// Received and edited messages share this handler, because the upsert by id replaces the
    /// stored copy.
    /// </summary>
    private void OnMessage(MessageDto message) =>
        _ = BestEffortAsync(() => cache.UpsertMessagesAsync(message.ConversationId, [message]));

    private void OnMessageDeleted(Guid conversationId, Guid messageId) =>
        _ = BestEffortAsync(() => cache.DeleteMessageAsync(conversationId, messageId));

    /// <summary>
    /// The store changes at once, and then the whole list is saved.
    /// </summary>
    private void OnConversationChanged(ConversationSummaryDto summary)
    {
        store.Upsert(summary);
        _ = SaveListAsync();
    }

    /// <summary>
    /// Only the others-read marker is merged, and fullyReadSeq is left to its own event.
    /// </summary>
    private void OnReadReceiptChanged(ReadReceiptDto receipt) =>
        _ = readMarkers.MergeAsync(receipt.ConversationId, othersReadUpTo: receipt.Seq);

    private void OnFullyReadChanged(FullyReadMarkerDto marker) =>
        _ = readMarkers.MergeAsync(marker.ConversationId, fullyReadSeq: marker.Seq);

    private void OnConversationSynced(SyncConversationDto synced)
    {
        if (synced.Summary is { } summary)
        {
            store.Upsert(summary);
            _ = SaveListAsync();
        }
        _ = BestEffortAsync(async () =>
        {
            // Deleted messages are removed from the cache rather than stored, one delete call per
            // message.
            await cache.UpsertMessagesAsync(synced.Id, synced.Messages.Where(m => m.DeletedAt is null));
            foreach (var deleted in synced.Messages.Where(m => m.DeletedAt is not null))
                await cache.DeleteMessageAsync(synced.Id, deleted.Id);
        });
    }

    private void OnConversationLeft(Guid conversationId)
    {
        store.Remove(conversationId);
        _ = SaveListAsync();
    }

    /// <summary>
    /// Saves the store's current list, so this runs after each store change.
    /// </summary>
    private Task SaveListAsync() => BestEffortAsync(() => cache.SaveConversationsAsync(store.Items));

    /// <summary>
    /// Swallows any exception, since every caller discards the task.
    /// </summary>
    private static async Task BestEffortAsync(Func<Task> write)
    {
        try { await write(); }
        catch { }
    }
}
