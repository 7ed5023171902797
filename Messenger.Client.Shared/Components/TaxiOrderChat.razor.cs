/*
 * Shows the ride chat of one order and keeps it live. On init it reads the user id from the "sub"
 * claim, fetches the order's session, subscribes to live messages, marks the conversation as shown
 * in TaxiChatScope, joins it and loads its history. Live messages are appended through
 * InvokeAsync, and history is put in front, skipping ids already present. Dispose unsubscribes and
 * hides the conversation, and _disposed stops a setup that is still running from registering
 * anything after the component is gone.
 */
using Messenger.Client.Shared.Taxi;
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// The ride chat of one order: the order's conversation, live, with a composer when this user may
/// write. While shown it tells TaxiChatScope, so its messages raise no alerts.
/// </summary>
public partial class TaxiOrderChat : IDisposable
{
    TaxiChatSessionDto? _session;
    readonly List<MessageDto> _messages = [];
    Guid _userId;
    string? _text;
    string? _error;
    bool _sending;
    /// <summary>
    /// Set first thing in Dispose and checked after the session await in both init paths.
    /// </summary>
    bool _disposed;

    [Parameter] public Guid OrderId { get; set; }
    [Parameter] public string Title { get; set; } = "";
    /// <summary>The other party's name when the session gives none.</summary>
    [Parameter] public string OtherName { get; set; } = "";
    [Parameter] public EventCallback Closed { get; set; }

    [Inject] TaxiOrderChatApi Api { get; set; } = default!;
    [Inject] TaxiChatScope Scope { get; set; } = default!;
    [Inject] ChatClient Chat { get; set; } = default!;
    [Inject] AuthenticationStateProvider Auth { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        var user = (await Auth.GetAuthenticationStateAsync()).User;
        // When the claim is missing or is not a Guid, TryParse leaves _userId as Guid.Empty.
        Guid.TryParse(user.FindFirst("sub")?.Value, out _userId);
        try
        {
            var session = await Api.SessionAsync(OrderId);
            // If the component was disposed during the await, nothing is subscribed or shown,
            // because Dispose has already run and would never undo it.
            if (_disposed) return;
            if (session is null)
            {
                _error = "Чат поездки недоступен";
                return;
            }
            // Subscribed before the join and the history load, so messages pushed meanwhile are
            // caught, and the dedup in the next steps drops any overlap.
            Chat.MessageReceived += OnMessageReceived;
            Scope.Show(session.ConversationId, OrderId);
            _session = session;
            await Api.JoinAsync(session.ConversationId);
            var history = await Api.MessagesAsync(session.ConversationId);
            // A live message that arrived while the page loaded is kept once.
            _messages.InsertRange(0, history.Where(m => _messages.All(x => x.Id != m.Id)));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _error = "Не удалось загрузить чат поездки";
        }
    }

    void OnMessageReceived(MessageDto message)
    {
        // Drops messages of other conversations, all messages before a session exists (null never
        // equals an id), and ids already listed, such as one SendAsync has added.
        if (message.ConversationId != _session?.ConversationId || _messages.Any(m => m.Id == message.Id)) return;
        // The event may be raised off the renderer's context, and InvokeAsync runs the list change
        // and render on it.
        _ = InvokeAsync(() =>
        {
            _messages.Add(message);
            StateHasChanged();
        });
    }

    async Task SendAsync()
    {
        if (_session is null || string.IsNullOrWhiteSpace(_text)) return;
        _sending = true;
        try
        {
            var sent = await Api.SendAsync(_session.ConversationId, _text.Trim());
            _text = null;
            // The live push of the same message may have arrived first, so it is added only when
            // its id is absent.
            if (_messages.All(m => m.Id != sent.Id)) _messages.Add(sent);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Snackbar.Add("Не удалось отправить сообщение", Severity.Warning);
        }
        finally
        {
            // Runs on success and failure alike, so the composer is never left in the sending
            // state.
            _sending = false;
        }
    }

    public void Dispose()
    {
        _disposed = true;
        Chat.MessageReceived -= OnMessageReceived;
        // Hide is called only when Show was, which is when a session was set.
        if (_session is not null) Scope.Hide(_session.ConversationId);
    }
}
