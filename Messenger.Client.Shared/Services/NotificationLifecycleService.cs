/*
 * Closes a conversation's system notification at most once each time it drops to nothing unread,
 * using fully-read markers, live chat list rows, sync updates and leave events as inputs. A set of
 * already-closed ids, guarded by _gate, is what turns repeated zero reports into no-ops, and any
 * positive unread report removes the id so a later drop to zero closes again. Start hooks the four
 * handlers and Dispose unhooks them. ClearSessionAsync empties the set and closes every
 * notification at once. Failures from the notification and unread services are swallowed.
 */
using Messenger.Client.Core;
using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Owns the notification clear policy. A conversation notification is
/// closed once when its unread state becomes zero; it is reconciled against
/// queried unread counts, live chat list changes and sync updates.
/// </summary>
public sealed class NotificationLifecycleService : IDisposable
{
    private readonly ChatClient _chat;
    private readonly SyncClient _sync;
    private readonly ISystemNotificationService _notifications;
    private readonly UnreadCountService _unread;
    private readonly object _gate = new();
    /// <summary>
    /// Ids whose notification was closed since they last had unread messages.
    /// </summary>
    private readonly HashSet<Guid> _closed = [];
    private bool _started;

    public NotificationLifecycleService(
        ChatClient chat,
        SyncClient sync,
        ISystemNotificationService notifications,
        UnreadCountService unread)
    {
        _chat = chat;
        _sync = sync;
        _notifications = notifications;
        _unread = unread;
    }

    public void Start()
    {
        // As in Dispose, this flag is not locked, so Start and Dispose should be called from one
        // thread.
        if (_started)
        {
            return;
        }

        _started = true;
        _chat.FullyReadChanged += OnFullyReadChanged;
        _chat.ConversationChanged += OnConversationChanged;
        _sync.ConversationSynced += OnConversationSynced;
        _sync.ConversationLeft += OnConversationLeft;
    }

    public void Reconcile(IEnumerable<ConversationSummaryDto> conversations)
    {
        foreach (ConversationSummaryDto summary in conversations)
        {
            // Zero and negative counts both mean read. For example, Unread 0 reported twice closes
            // once, while 0, then 3, then 0 closes twice.
            if (summary.Unread <= 0)
            {
                CloseOnce(summary.Id);
            }
            else
            {
                lock (_gate)
                {
                    // Re-arms the close so the next zero count for this chat closes its
                    // notification again.
                    _closed.Remove(summary.Id);
                }
            }
        }
    }

    public async Task ClearSessionAsync()
    {
        lock (_gate)
        {
            // Emptying the set first lets any later zero count close again in the new session.
            _closed.Clear();
        }

        // Both clears run together and each one swallows its own failure, so one failing never
        // stops the other and this task never faults.
        await Task.WhenAll(
            IgnoreFailureAsync(_notifications.CloseAllAsync),
            IgnoreFailureAsync(_unread.ClearAsync));
    }

    private void OnFullyReadChanged(FullyReadMarkerDto marker) => CloseOnce(marker.ConversationId);

    /// <summary>A chat's fresh unread count, pushed live as the chat list row changes.</summary>
    private void OnConversationChanged(ConversationSummaryDto summary) => Reconcile([summary]);

    private void OnConversationSynced(SyncConversationDto conversation)
    {
        // When the sync update does not call for a close, the id is re-armed just as Reconcile
        // does for a positive count.
        if (NotificationReconciliation.ShouldClose(conversation.Left, conversation.Summary?.Unread))
        {
            CloseOnce(conversation.Id);
        }
        else
        {
            lock (_gate)
            {
                _closed.Remove(conversation.Id);
            }
        }
    }

    private void OnConversationLeft(Guid conversationId) => CloseOnce(conversationId);

    private void CloseOnce(Guid conversationId)
    {
        lock (_gate)
        {
            // HashSet.Add returns false for an id already present, so a repeat returns before any
            // native call.
            if (!_closed.Add(conversationId))
            {
                return;
            }
        }

        // The close starts after the lock is released and is not awaited, so event handlers never
        // wait on the native API.
        _ = CloseSafelyAsync(conversationId);
    }

    private async Task CloseSafelyAsync(Guid conversationId)
    {
        try
        {
            await _notifications.CloseConversationAsync(conversationId);
        }
        catch
        {
            // System/native notification APIs are best effort.
        }
    }

    private static async Task IgnoreFailureAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (!_started)
        {
            return;
        }

        _chat.FullyReadChanged -= OnFullyReadChanged;
        _chat.ConversationChanged -= OnConversationChanged;
        _sync.ConversationSynced -= OnConversationSynced;
        _sync.ConversationLeft -= OnConversationLeft;
        // Clearing the flag last makes a second Dispose return early without unhooking twice.
        _started = false;
    }
}
