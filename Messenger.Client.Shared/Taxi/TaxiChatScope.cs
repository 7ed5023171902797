namespace Messenger.Client.Shared.Taxi;

/// <summary>
/// Holds a single ride chat; subscriptions and visible panels are counted separately, and the ids
/// clear only when both reach zero.
/// </summary>
public sealed class TaxiChatScope
{
    readonly object _gate = new();
    Guid? _conversationId;
    Guid? _orderId;
    int _subscriptions;
    int _visiblePanels;

    public void Register(Guid conversationId, Guid orderId)
    {
        lock (_gate)
        {
            // Registering another conversation overwrites the ids but keeps the counts from the
            // earlier one, so the earlier one's Unregister still takes its count back.
            _conversationId = conversationId;
            _orderId = orderId;
            _subscriptions++;
        }
    }

    public void Unregister(Guid conversationId)
    {
        lock (_gate)
        {
            // A call for a conversation that is no longer tracked still takes back the count it
            // added; the ids clear once nothing is counted.
            _subscriptions = Math.Max(0, _subscriptions - 1);
            ClearIfUnused();
        }
    }

    public void Show(Guid conversationId, Guid orderId)
    {
        lock (_gate)
        {
            _conversationId = conversationId;
            _orderId = orderId;
            _visiblePanels++;
        }
    }

    public void Hide(Guid conversationId)
    {
        lock (_gate)
        {
            // As in Unregister: an earlier conversation's panel takes back its own count.
            _visiblePanels = Math.Max(0, _visiblePanels - 1);
            ClearIfUnused();
        }
    }

    public bool IsVisible(Guid conversationId)
    {
        lock (_gate)
        {
            return _conversationId == conversationId && _visiblePanels > 0;
        }
    }

    public string? RouteFor(Guid conversationId)
    {
        lock (_gate)
        {
            return _conversationId == conversationId && _orderId is { } orderId
                ? $"/taxi/chat/{orderId}"
                : null;
        }
    }

    void ClearIfUnused()
    {
        if (_subscriptions > 0 || _visiblePanels > 0)
        {
            return;
        }
        _conversationId = null;
        _orderId = null;
    }
}
