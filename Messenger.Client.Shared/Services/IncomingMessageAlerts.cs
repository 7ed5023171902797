using System;
using System.Threading;
using System.Threading.Tasks;
using Messenger.Client.Core;
using Messenger.Client.Shared.Taxi;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// App-wide listener for incoming messages. It tracks the signed-in user and
/// hands every received message to the attention service, together with the
/// conversation currently on screen so that a visible chat can be suppressed.
/// </summary>
public sealed class IncomingMessageAlerts : IDisposable
{
    private readonly ChatClient _chat;
    private readonly IncomingMessageAttentionService _attention;
    private readonly ConversationStore _conversations;
    private readonly ISoundService _sound;
    private readonly AuthenticationStateProvider _authState;
    private readonly NavigationManager _navigation;
    private readonly TaxiChatScope _taxiChat;
    private readonly Lock _gate = new();
    private Guid _userId;
    private bool _started;

    public IncomingMessageAlerts(
        ChatClient chat,
        IncomingMessageAttentionService attention,
        ConversationStore conversations,
        ISoundService sound,
        AuthenticationStateProvider authState,
        NavigationManager navigation,
        TaxiChatScope taxiChat)
    {
        _chat = chat;
        _attention = attention;
        _conversations = conversations;
        _sound = sound;
        _authState = authState;
        _navigation = navigation;
        _taxiChat = taxiChat;
    }

    public void Start()
    {
        // Start is idempotent: the flag is flipped under the lock so concurrent callers subscribe
        // the handlers only once.
        lock (_gate)
        {
            if (_started)
            {
                return;
            }

            _started = true;
        }

        // Subscribe before resolving the user so a sign-in change that lands during the first
        // lookup is not missed.
        _authState.AuthenticationStateChanged += OnAuthenticationStateChanged;
        _chat.MessageReceived += OnMessageReceived;
        // Fire-and-forget; until it completes the user id stays empty and incoming messages are
        // dropped.
        _ = ResolveUserAsync(_authState.GetAuthenticationStateAsync());
        _ = PreloadAsync();
    }

    // Load the sounds up front so the first alert is not delayed.
    private async Task PreloadAsync()
    {
        try
        {
            await _sound.EnsureLoadedAsync();
        }
        catch
        {
            // Missing preload only delays the first sound.
        }
    }

    public void Dispose()
    {
        // Mirrors Start: a second Dispose, or one without Start, does nothing, and a later Start
        // can subscribe again.
        lock (_gate)
        {
            if (!_started)
            {
                return;
            }

            _started = false;
        }

        _authState.AuthenticationStateChanged -= OnAuthenticationStateChanged;
        _chat.MessageReceived -= OnMessageReceived;
    }

    /// <summary>
    /// Returns the conversation id named by a <c>/c/{id}</c> path, or null
    /// when the URI does not point at a conversation.
    /// </summary>
    public static Guid? OpenConversation(string uri)
    {
        // Throws for a relative or malformed URI, so callers must pass an absolute one such as
        // NavigationManager.Uri.
        string path = new Uri(uri).AbsolutePath;
        if (!path.StartsWith("/c/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A trailing slash is tolerated, e.g. "/c/{guid}/" still parses; any other suffix makes
        // the parse fail and returns null.
        return Guid.TryParse(path["/c/".Length..].TrimEnd('/'), out Guid id) ? id : null;
    }

    private void OnAuthenticationStateChanged(Task<AuthenticationState> state) =>
        _ = ResolveUserAsync(state);

    private async Task ResolveUserAsync(Task<AuthenticationState> pending)
    {
        Guid userId;
        try
        {
            AuthenticationState state = await pending;
            // Prefers the "sub" claim and falls back to the name-identifier claim; an unparsable
            // or missing value leaves the id empty.
            string? raw = state.User.FindFirst("sub")?.Value
                ?? state.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
            Guid.TryParse(raw, out userId);
        }
        catch
        {
            // A failed authentication lookup counts as signed out, which stops all alerts until
            // the state changes again.
            userId = Guid.Empty;
        }

        lock (_gate)
        {
            _userId = userId;
        }
    }

    private void OnMessageReceived(MessageDto message)
    {
        Guid userId;
        lock (_gate)
        {
            userId = _userId;
        }

        // No alerts are raised while no user is known.
        if (userId == Guid.Empty)
        {
            return;
        }

        // Taxi rooms report their own visibility; otherwise the current
        // route decides which conversation is on screen.
        string? taxiRoute = _taxiChat.RouteFor(message.ConversationId);
        // A taxi room only counts as visible when it has a route and reports itself visible;
        // otherwise the browser route decides.
        Guid? visibleConversation = taxiRoute is not null && _taxiChat.IsVisible(message.ConversationId)
            ? message.ConversationId
            : OpenConversation(_navigation.Uri);

        _ = _attention.HandleAsync(
            IncomingMessageSource.Realtime,
            message,
            userId,
            visibleConversation,
            _conversations.GetById(message.ConversationId),
            taxiRoute);
    }
}
