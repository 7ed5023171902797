using Microsoft.AspNetCore.SignalR.Client;
using Messenger.Contracts;

namespace Messenger.Client.Core;

/// <summary>
/// Dedicated SignalR connection for signalling video/audio calls
/// (P2P WebRTC). Kept separate from <see cref="ChatClient"/> because
/// call notify has a different lifecycle and load profile from the
/// chat connection.
///
/// This client is just a thin event wrapper around the hub methods
/// in <c>CallHub</c>; it only handles signalling transport.
/// </summary>
public class CallClient : IAsyncDisposable
{
    // SignalR access-token accessor, queried on every (re)connect so
    // the hub always gets a fresh value.
    private IAccessTokenAccessor _tokens;
    private HubConnection? _connection;
    /// <summary>
    /// This lock serializes ConnectAsync and StopAsync so they cannot build or start the connection
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    public CallClient(IAccessTokenAccessor tokens)
    {
        _tokens = tokens;
    }

    /// <summary>
    /// Server delivers this to the callee: someone is dialing. The call id
    /// identifies the specific session; the SDP is the caller's offer; the
    /// video flag tells the UI whether to fetch a video stream too. Name
    /// shows who's calling.
    /// </summary>
    public event Action<Guid /*fromUserId*/, string /*fromName*/, string? /*callId*/, string /*sdp*/, bool /*video*/>? IncomingCall;

    /// <summary>Server: answerer accepted; caller now applies sdpAnswer to finish negotiation.</summary>
    public event Action<Guid /*fromUserId*/, string? /*callId*/, string /*sdpAnswer*/>? CallAnswered;

    /// <summary>A remote ICE candidate arrived for this call — apply with <c>addIceCandidate</c>.</summary>
    public event Action<Guid /*fromUserId*/, string? /*callId*/, string /*candidateJson*/>? RemoteIceCandidate;

    /// <summary>Other end hung up — tear down local peer connection + UI.</summary>
    public event Action<Guid /*fromUserId*/, string? /*callId*/, string /*reason*/>? CallEnded;

    /// <summary>Callee declined/busy — caller should hang up (this session only).</summary>
    public event Action<Guid /*fromUserId*/, string? /*callId*/, string /*reason*/>? CallRejected;

    /// <summary>
    /// Another connection for this account accepted/ended the call first; the
    /// inbox card should close on every other open tab/device.
    /// </summary>
    public event Action<string /*callId*/, string /*outcome*/, string /*byConnectionId*/, string /*viaLabel*/>? CallHandledElsewhere;

    /// <summary>Mid-call SDP update (upgrade voice→video, change video covering side).</summary>
    public event Action<Guid /*fromUserId*/, string? /*callId*/, string /*sdp*/, bool /*isOffer*/>? CallRenegotiated;

    /// <summary>SignalR auto-reconnect — useful to re-send the live-call guard.</summary>
    public event Action? Reconnected;

    /// <summary>
    /// HubConnection moved to Disconnected (all reconnect attempts failed).
    /// Call <see cref="ConnectAsync"/> to make a new connection.
    /// </summary>
    public event Action? Closed;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;
    public string? ConnectionId => _connection?.ConnectionId;

    public async Task ConnectAsync(string hubUrl, CancellationToken ct = default)
    {
        // Without the lock, two concurrent callers could both see a null connection and build two
        // hubs.
        await _connectLock.WaitAsync(ct);
        try
        {
            // The connection is built once and then reused. A later call with a different hubUrl
            // still uses the first URL.
            if (_connection is null)
            {
                _connection = BuildConnection(hubUrl);
            }

            // StartAsync is only valid from Disconnected. This skips it while Connected,
            // Connecting or Reconnecting, so repeat calls do nothing.
            if (_connection.State == HubConnectionState.Disconnected)
            {
                await _connection.StartAsync(ct);
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>
    /// This stops the connection but keeps the instance, so a later ConnectAsync restarts the same
    /// hub and its handlers.
    /// </summary>
    public async Task StopAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            if (_connection is not null && _connection.State != HubConnectionState.Disconnected)
            {
                await _connection.StopAsync();
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private HubConnection BuildConnection(string hubUrl)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // The token is fetched on every connect and reconnect, not captured once.
                options.AccessTokenProvider = async () => await _tokens.GetAccessTokenAsync();
            })
            .WithAutomaticReconnect()
            .Build();

        // The hub method names and argument order here must match what the server sends, or events
        // arrive unbound or fail to deserialize.
        connection.On<Guid, string, string?, string, bool>("IncomingCall",
            (from, name, callId, sdp, video) => IncomingCall?.Invoke(from, name, callId, sdp, video));
        connection.On<Guid, string?, string>("CallAnswered",
            (from, cid, sdp) => CallAnswered?.Invoke(from, cid, sdp));
        connection.On<Guid, string?, string>("RemoteIceCandidate",
            (from, cid, cand) => RemoteIceCandidate?.Invoke(from, cid, cand));
        connection.On<Guid, string?, string>("CallEnded",
            (from, cid, reason) => CallEnded?.Invoke(from, cid, reason));
        connection.On<Guid, string?, string>("CallRejected",
            (from, cid, reason) => CallRejected?.Invoke(from, cid, reason));
        connection.On<string, string, string, string>(
            "CallHandledElsewhere",
            (cid, outcome, by, via) => CallHandledElsewhere?.Invoke(cid, outcome, by, via));
        connection.On<Guid, string?, string, bool>("CallRenegotiated",
            (from, cid, sdp, isOffer) => CallRenegotiated?.Invoke(from, cid, sdp, isOffer));

        // This event is raised only for automatic reconnects, not for the first StartAsync or a
        // manual restart.
        connection.Reconnected += _ =>
        {
            Reconnected?.Invoke();
            return Task.CompletedTask;
        };

        connection.Closed += _ =>
        {
            Closed?.Invoke();
            return Task.CompletedTask;
        };

        return connection;
    }

    /// <summary>
    /// Ask the hub whether a call is currently ringing for this account that
    /// this connection may have missed (it was offline/reconnecting when the
    /// offer arrived). Returns null when no call is ringing.
    /// </summary>
    public Task<RingingCallDto?> GetRingingCallAsync()
        => _connection!.InvokeAsync<RingingCallDto?>("GetRingingCall");

    /// <summary>
    /// Send an SDP offer (from caller's RTCPeerConnection.createOffer) to a specific user.
    /// Returns false if the recipient isn't connected.
    ///
    /// Pass the same <paramref name="callId"/> for every method on this call.
    /// </summary>
    public Task<bool> CallOfferAsync(Guid toUserId, string? callId, string sdpOffer, bool isVideo)
        => _connection!.InvokeAsync<bool>("CallOffer", toUserId, callId, sdpOffer, isVideo);

    /// <summary>
    /// This sends the callee's SDP answer, which raises CallAnswered on the caller.
    /// </summary>
    public Task<bool> CallAnswerAsync(Guid toUserId, string? callId, string sdpAnswer)
        => _connection!.InvokeAsync<bool>("CallAnswer", toUserId, callId, sdpAnswer);

    /// <summary>
    /// The candidate string is forwarded unchanged and arrives as RemoteIceCandidate on the other
    /// side.
    /// </summary>
    public Task<bool> SendIceCandidateAsync(Guid toUserId, string? callId, string candidate)
        => _connection!.InvokeAsync<bool>("SendIceCandidate", toUserId, callId, candidate);

    /// <summary>Keep-alive during <c>in_call</c> so the callee guard does not flip back to <c>ringing</c>.</summary>
    public Task<bool> CallHeartbeatAsync(Guid toUserId, string? callId)
        => _connection!.InvokeAsync<bool>("CallHeartbeat", toUserId, callId);

    /// <summary>SDP offer/answer while already connected (upgrade voice→video, cover-mode swap).</summary>
    public Task<bool> CallRenegotiateAsync(Guid toUserId, string? callId, string sdp, bool isOffer)
        => _connection!.InvokeAsync<bool>("CallRenegotiate", toUserId, callId, sdp, isOffer);

    /// <summary>
    /// This is fire-and-forget compared with the bool-returning sends, so there is no delivery
    /// result.
    /// </summary>
    public Task HangUpAsync(Guid toUserId, string? callId)
        => _connection!.InvokeAsync("HangUp", toUserId, callId);

    /// <summary>
    /// Callee-side reject (decline / busy). <paramref name="reason"/> is part
    /// of the wire payload and defaults to "declined".
    /// </summary>
    public Task RejectCallAsync(Guid toUserId, string? callId, string reason = "declined")
        => _connection!.InvokeAsync("RejectCall", toUserId, callId, reason);

    /// <summary>
    /// Disposing the connection before the lock means no ConnectAsync or StopAsync may still be
    /// running, or its Release hits a disposed semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }

        _connectLock.Dispose();
    }
}
