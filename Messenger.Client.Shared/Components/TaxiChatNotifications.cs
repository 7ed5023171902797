using Messenger.Client.Shared.Taxi;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// Renders nothing. While mounted, the ride chat's conversation is joined and registered with
/// TaxiChatScope, so its messages alert and their notifications open /taxi/chat/{OrderId}.
/// </summary>
public sealed class TaxiChatNotifications : ComponentBase, IDisposable
{
    Guid? _conversationId;
    bool _disposed;

    /// <summary>Set once: the owner gives each order its own instance (@key).</summary>
    [Parameter] public Guid OrderId { get; set; }

    [Inject] TaxiOrderChatApi Api { get; set; } = default!;
    [Inject] TaxiChatScope Scope { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var session = await Api.SessionAsync(OrderId);
            if (session is null || _disposed) return;
            _conversationId = session.ConversationId;
            Scope.Register(session.ConversationId, OrderId);
            await Api.JoinAsync(session.ConversationId);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Alerts for the ride chat are best-effort; the chat panel reports its own failures.
        }
    }

    public void Dispose()
    {
        _disposed = true;
        if (_conversationId is { } id) Scope.Unregister(id);
    }
}
