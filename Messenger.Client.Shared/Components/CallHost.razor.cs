/*
 * Runs direct calls for the signed-in user: while the cascaded auth state says signed in, it
 * subscribes to CallClient and CallLauncher events and connects the call hub, and on sign-out or
 * disposal it ends any call, unsubscribes and stops the hub. Hub events and JavaScript callbacks
 * are moved onto the renderer with InvokeAsync and checked against _session, which holds the peer,
 * call id and state, so events for any other call are dropped. An outgoing call goes CallAsync,
 * then OnCallAnswered, then BeginAsync; an incoming one goes RingAsync, then AcceptAsync or
 * DeclineAsync, which a notification action can trigger even before the ring arrives. EndAsync is
 * the common teardown: it finishes the session, stops timers, sounds and media, and resets every
 * UI flag.
 */
using Messenger.Client.Core;
using Messenger.Client.Shared.Calls;
using Messenger.Client.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// Direct calls, once per app while someone is signed in: connects the call hub, routes its events
/// through <see cref="CallSession"/> and <see cref="IncomingCallPolicy"/>, and shows the incoming
/// card and the call screen. The browser side is tgCall (calls.js).
/// </summary>
public partial class CallHost : IAsyncDisposable
{
    /// <summary>
    /// Null counts as signed out in OnParametersSetAsync.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    [Inject] private CallClient Calls { get; set; } = null!;
    [Inject] private CallLauncher Launcher { get; set; } = null!;
    [Inject] private CallActivity Activity { get; set; } = null!;
    [Inject] private ICallCapability Capability { get; set; } = null!;
    [Inject] private ICallDeviceControls Devices { get; set; } = null!;
    [Inject] private ISoundService Sounds { get; set; } = null!;
    [Inject] private ISystemNotificationService Notifications { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IConfiguration Config { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// Every hub handler checks Owns or IsIn against this before acting, so late or foreign events
    /// for a finished call fall through.
    /// </summary>
    private readonly CallSession _session = new();
    private readonly CallDuration _duration = new();
    /// <summary>
    /// OnLocalIce sends a candidate only when Defer declines it; the ones it keeps are sent by
    /// SendQueuedIceAsync once the offer or answer has gone out, and Reset(false) clears it at each
    /// call start and end.
    /// </summary>
    private readonly LocalIceQueue _ice = new();
    /// <summary>A call whose media stays lost this long ends.</summary>
    private readonly MediaWatchdog _watchdog = new(TimeSpan.FromSeconds(20));
    /// <summary>
    /// Holds a notification or startup-link action that came before its ring; RingAsync takes it by
    /// call id and current time.
    /// </summary>
    private readonly PendingCallAction _pending = new();
    /// <summary>
    /// Rebuilt on every StartAsync, while _peer and _self are created once with ??= and reused
    /// across sign-ins.
    /// </summary>
    private CallSignaling _signaling = null!;
    private CallPeer _peer = null!;
    private DotNetObjectReference<CallHost>? _self;
    /// <summary>
    /// Non-null means started; OnParametersSetAsync and DisposeAsync use it as the started flag,
    /// and its token cancels the hub connection and, through the linked source, the call timers.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Exists only between BeginAsync and EndAsync; OnConnectionState arms the watchdog only while
    /// it is set.
    /// </summary>
    private CancellationTokenSource? _callTimers;
    private string _peerName = "";
    private string _offer = "";
    private bool _video, _outgoing, _accepting, _ending, _muted, _cameraOff, _reconnecting, _remoteVideo, _compact, _pip, _pipSupported;

    /// <summary>
    /// Used when the configuration has no Api:BaseUrl.
    /// </summary>
    private string ApiBase => Config["Api:BaseUrl"] ?? "http://localhost:5206";

    /// <summary>
    /// The call screen covers calling, connecting and connected, and a ring only once it is being
    /// accepted; an unanswered ring shows the incoming card instead.
    /// </summary>
    private bool ScreenVisible => _session.IsActive && (_session.State != CallState.Ringing || _accepting);

    private string Status => CallStatus.Text(new CallStatusModel(_session.State, _video, _accepting, _muted,
        _reconnecting, _duration.EverConnected, _duration.Elapsed));

    protected override async Task OnParametersSetAsync()
    {
        var signedIn = AuthState is not null && (await AuthState).User.Identity?.IsAuthenticated == true;
        // Checking _lifetime keeps repeated parameter sets from subscribing the handlers twice.
        if (signedIn && _lifetime is null) await StartAsync();
        else if (!signedIn && _lifetime is not null) await StopAsync();
    }

    private async Task StartAsync()
    {
        _lifetime = new CancellationTokenSource();
        _signaling = new CallSignaling(Calls);
        _peer ??= new CallPeer(Js, Http);
        _self ??= DotNetObjectReference.Create(this);
        Launcher.CallRequested += OnCallRequested;
        Calls.IncomingCall += OnIncomingCall;
        Calls.CallAnswered += OnCallAnswered;
        Calls.RemoteIceCandidate += OnRemoteIce;
        Calls.CallEnded += OnCallEnded;
        Calls.CallRejected += OnCallEnded;
        Calls.CallHandledElsewhere += OnHandledElsewhere;
        Calls.CallRenegotiated += OnRenegotiated;
        Calls.Reconnected += OnReconnected;
        Calls.Closed += OnClosed;
        // A startup link naming a call action is remembered now, because the ring itself only
        // arrives from the hub later.
        if (PendingCallAction.FromStartupUri(new Uri(Nav.Uri)) is { } startup)
            _pending.Remember(startup.Action, startup.CallId, DateTimeOffset.UtcNow);
        await Notifications.RegisterCallHandlerAsync(OnNotificationAction);
        // Not awaited, so the component renders without waiting for the hub.
        _ = ConnectAsync();
    }

    /// <summary>Sign-out: the call ends and the hub stops.</summary>
    private async Task StopAsync()
    {
        await EndAsync(notify: true);
        // Cancelled only after EndAsync, so the hang-up notice above still gets a live token.
        _lifetime!.Cancel();
        _lifetime.Dispose();
        _lifetime = null;
        Launcher.CallRequested -= OnCallRequested;
        Calls.IncomingCall -= OnIncomingCall;
        Calls.CallAnswered -= OnCallAnswered;
        Calls.RemoteIceCandidate -= OnRemoteIce;
        Calls.CallEnded -= OnCallEnded;
        Calls.CallRejected -= OnCallEnded;
        Calls.CallHandledElsewhere -= OnHandledElsewhere;
        Calls.CallRenegotiated -= OnRenegotiated;
        Calls.Reconnected -= OnReconnected;
        Calls.Closed -= OnClosed;
        await Notifications.UnregisterCallHandlerAsync();
        await Calls.StopAsync();
    }

    /// <summary>
    /// Once stopped this does nothing, so a Closed event after sign-out does not reconnect;
    /// CheckRingingAsync is handed over to be run by the signaling.
    /// </summary>
    private Task ConnectAsync() => _lifetime is { } lifetime
        ? _signaling.ConnectAsync($"{ApiBase}/hubs/call", CheckRingingAsync, lifetime.Token)
        : Task.CompletedTask;

    /// <summary>A ring this connection missed while it was away rings now.</summary>
    private async Task CheckRingingAsync()
    {
        // Asks the server for a ring still pending for this user and rings it as if it had just
        // arrived.
        if (await Calls.GetRingingCallAsync() is { } ring)
            await InvokeAsync(() => RingAsync(ring.FromUserId, ring.FromName, ring.CallId, ring.SdpOffer, ring.IsVideo));
    }

    /// <summary>
    /// Hub events arrive off the renderer's context; InvokeAsync moves the work there, and
    /// non-cancellation exceptions are logged instead of vanishing in the discarded task.
    /// </summary>
    private void Run(Func<Task> work) => _ = InvokeAsync(async () =>
    {
        try { await work(); }
        catch (Exception e) when (e is not OperationCanceledException) { Console.WriteLine($"tgCall: {e.Message}"); }
    });

    private void OnIncomingCall(Guid from, string name, string? callId, string sdp, bool video) =>
        Run(() => RingAsync(from, name, callId ?? "", sdp, video));

    private void OnCallAnswered(Guid from, string? callId, string sdp) => Run(async () =>
    {
        // Accepted only for the call this device placed and still in Calling, so a duplicate or
        // late answer is ignored.
        if (!_session.Owns(from, callId ?? "", CallState.Calling)) return;
        _session.Enter(CallState.Connecting);
        await Quietly(Sounds.StopRingtoneOutAsync);
        await _peer.SetAnswerAsync(sdp);
        await BeginAsync();
    });

    private void OnRemoteIce(Guid from, string? callId, string candidate) => Run(async () =>
    {
        if (_session.Owns(from, callId ?? "")) await _peer.AddIceAsync(candidate);
    });

    /// <summary>CallEnded and CallRejected: the other side hung up, declined or was busy.</summary>
    private void OnCallEnded(Guid from, string? callId, string reason) => Run(async () =>
    {
        if (!_session.Owns(from, callId ?? "")) return;
        // A timeout gets "no answer" only on the calling side; for example a timeout while Ringing
        // ends with no snackbar.
        await EndAsync(notify: false, reason switch
        {
            "declined" => "Звонок отклонён",
            "busy" => "Абонент занят",
            "timeout" when _session.State == CallState.Calling => "Нет ответа",
            _ => null
        });
    });

    /// <summary>Another connection of this account answered the ring: this one stops ringing.</summary>
    private void OnHandledElsewhere(string callId, string outcome, string byConnectionId, string viaLabel) => Run(async () =>
    {
        // Ignored unless this exact call is ringing here, and when this very connection is the one
        // that handled it.
        if (!_session.IsIn(CallState.Ringing, callId) || byConnectionId == Calls.ConnectionId) return;
        await EndAsync(notify: false, outcome == "accepted" ? $"Звонок принят на другом устройстве ({viaLabel})" : null);
    });

    private void OnRenegotiated(Guid from, string? callId, string sdp, bool isOffer) => Run(async () =>
    {
        if (!_session.Owns(from, callId ?? "")) return;
        var answer = await _peer.ApplyRenegotiationAsync(sdp, isOffer);
        // Only a renegotiation offer gets a reply, sent back with isOffer false; an answer is just
        // applied.
        if (isOffer) await Calls.CallRenegotiateAsync(from, callId, answer, false);
    });

    /// <summary>
    /// Sends a heartbeat right after the hub reconnects instead of waiting for the next tenth tick.
    /// </summary>
    private void OnReconnected() => Run(HeartbeatAsync);

    /// <summary>
    /// Reconnects after the hub closes; ConnectAsync is a no-op once signed out.
    /// </summary>
    private void OnClosed() => Run(ConnectAsync);

    private Task OnCallRequested(Guid peerId, string title) => InvokeAsync(async () =>
    {
        try { await CallAsync(peerId, title); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Console.WriteLine($"tgCall: {e.Message}");
            // Any failure while placing the call tears it down, tells the other side and shows a
            // note.
            await EndAsync(notify: true, "Не удалось позвонить");
        }
    });

    /// <summary>A call from the chat's button: a video call, its camera can be turned off.</summary>
    private async Task CallAsync(Guid peerId, string title)
    {
        // Returns silently when calls are unsupported, no peer is given, or another activity
        // already holds the claim.
        if (!Capability.IsSupported || peerId == Guid.Empty || !Activity.TryClaim(CallActivityKind.Direct)) return;
        // The call id is a new Guid as 32 hex digits without hyphens.
        var id = Guid.NewGuid().ToString("N");
        _session.Claim(peerId, id);
        _session.Enter(CallState.Calling);
        (_peerName, _video, _outgoing) = (title, true, true);
        _ice.Reset(false);
        StateHasChanged();
        await _peer.EnsureReadyAsync(_self!, ApiBase);
        var offer = await _peer.StartOfferAsync(_video);
        // The session may have been finished during the awaits above, for example by a hang-up;
        // then the new peer connection is dropped.
        if (!_session.IsIn(CallState.Calling, id)) { await _peer.HangUpAsync(); return; }
        // False from the hub is shown as the peer being offline.
        if (!await Calls.CallOfferAsync(peerId, id, offer, _video))
        {
            await EndAsync(notify: false, "Собеседник не в сети");
            return;
        }
        // Candidates gathered while the offer was being built go out only after the offer itself.
        await SendQueuedIceAsync(peerId, id);
        await Quietly(async () => { await Sounds.EnsureLoadedAsync(); await Sounds.PlayRingtoneOutAsync(); });
    }

    private async Task RingAsync(Guid from, string name, string callId, string sdp, bool video)
    {
        // Decides from support, whether this call id already rings, whether a call is active or
        // ending, and whether a room call is running.
        var decision = IncomingCallPolicy.Decide(Capability.IsSupported, _session.IsIn(CallState.Ringing, callId),
            _session.IsActive || _ending, Activity.Current == CallActivityKind.Room);
        // A ring the policy allows still turns into busy when the direct-call claim fails.
        if (decision == IncomingCallDecision.Ring && !Activity.TryClaim(CallActivityKind.Direct))
            decision = IncomingCallDecision.Busy;
        // Only a busy decision sends a rejection; any other non-ring decision, such as a repeated
        // ring for the same call, is dropped silently.
        if (decision == IncomingCallDecision.Busy) await Calls.RejectCallAsync(from, callId, "busy");
        if (decision != IncomingCallDecision.Ring) return;
        _session.Claim(from, callId);
        _session.Enter(CallState.Ringing);
        (_peerName, _offer, _video, _outgoing) = (name, sdp, video, false);
        _ice.Reset(false);
        StateHasChanged();
        await Quietly(async () =>
        {
            await Sounds.EnsureLoadedAsync();
            var ringing = await Sounds.PlayRingtoneInAsync();
            // The system notification is shown only while the page is hidden.
            if (!await Sounds.IsPageVisibleAsync())
                await Notifications.ShowIncomingCallAsync(IncomingCallNotification.CreatePresentation(name, callId, video), ringing);
        });
        // Applies an Accept or Reject that was remembered before this ring arrived.
        switch (_pending.Take(callId, DateTimeOffset.UtcNow))
        {
            case CallNotificationAction.Accept: await AcceptAsync(); break;
            case CallNotificationAction.Reject: await DeclineAsync(); break;
        }
    }

    /// <summary>Accept or Reject on the system notification; before its ring is known, it waits for it.</summary>
    private Task OnNotificationAction(string action, string callId) => InvokeAsync(async () =>
    {
        var parsed = IncomingCallNotification.ParseAction(action);
        if (parsed == CallNotificationAction.None) return;
        // The ring is not known yet, so the action waits in _pending for RingAsync.
        if (!_session.IsIn(CallState.Ringing, callId)) _pending.Remember(parsed, callId, DateTimeOffset.UtcNow);
        else if (parsed == CallNotificationAction.Accept) await AcceptAsync();
        else await DeclineAsync();
    });

    private async Task AcceptAsync()
    {
        // Guards against a second accept while the first is still running.
        if (_session.State != CallState.Ringing || _accepting) return;
        // Captured before the awaits, since EndAsync can finish the session meanwhile.
        var (peer, id) = (_session.PeerId, _session.Id);
        _accepting = true;
        StateHasChanged();
        await Quietly(Sounds.StopRingtoneInAsync);
        await Quietly(() => Notifications.CloseIncomingCallAsync(id));
        try
        {
            await _peer.EnsureReadyAsync(_self!, ApiBase);
            var answer = await _peer.AcceptOfferAsync(_offer, _video);
            if (!_session.IsIn(CallState.Ringing, id)) { await _peer.HangUpAsync(); return; }
            _session.Enter(CallState.Connecting);
            // Cleared once the state is Connecting, which keeps the screen visible and keeps
            // EndAsync's wasCall true.
            _accepting = false;
            // False from the hub means the call has already ended on the server.
            if (!await Calls.CallAnswerAsync(peer, id, answer))
            {
                await EndAsync(notify: false, "Звонок уже завершён");
                return;
            }
            await SendQueuedIceAsync(peer, id);
            await BeginAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Console.WriteLine($"tgCall: {e.Message}");
            await EndAsync(notify: true);
        }
    }

    private async Task DeclineAsync()
    {
        // Read before EndAsync finishes the session; the rejection goes out after local teardown.
        var (peer, id) = (_session.PeerId, _session.Id);
        await EndAsync(notify: false);
        await Calls.RejectCallAsync(peer, id);
    }

    /// <summary>The hang-up button; while a ring is unanswered it declines.</summary>
    private Task HangUpAsync() =>
        _session.State == CallState.Ringing && !_accepting ? DeclineAsync() : EndAsync(notify: true);

    private async Task SendQueuedIceAsync(Guid peer, string id)
    {
        foreach (var candidate in _ice.Release()) await Calls.SendIceCandidateAsync(peer, id, candidate);
    }

    /// <summary>Both sides once the offer is answered: duration ticks and the heartbeat.</summary>
    private async Task BeginAsync()
    {
        // Linked to _lifetime so sign-out also stops the ticks and the watchdog.
        _callTimers = CancellationTokenSource.CreateLinkedTokenSource(_lifetime!.Token);
        _ = TickAsync(_callTimers.Token);
        await Devices.BeginCallAsync(_video);
        _pipSupported = await _peer.IsPictureInPictureSupportedAsync();
        StateHasChanged();
    }

    private async Task TickAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        var ticks = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Re-renders only when Tick reports a change.
                if (_duration.Tick(DateTimeOffset.UtcNow)) await InvokeAsync(StateHasChanged);
                // Heartbeat on ticks 10, 20, 30 and so on, about every ten seconds.
                if (++ticks % 10 == 0) await InvokeAsync(HeartbeatAsync);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task HeartbeatAsync()
    {
        // No heartbeat while calling or ringing, only once an offer is answered.
        if (_session.State is CallState.Connecting or CallState.Connected)
            await Calls.CallHeartbeatAsync(_session.PeerId, _session.Id);
    }

    /// <summary>Ends this device's side of the call; notify tells the other side (hang-up).</summary>
    private async Task EndAsync(bool notify, string? note = null)
    {
        // A second EndAsync for the same call returns here at once.
        if (!_session.IsActive) return;
        // While this is set, RingAsync treats a new ring as arriving during an active call.
        _ending = true;
        // The end sound plays only past an unanswered ring; declining a ring (Ringing, not
        // accepting) plays none.
        var wasCall = _session.State != CallState.Ringing || _accepting;
        var peer = _session.PeerId;
        // From here the session is inactive, so hub events arriving during teardown are ignored.
        var id = _session.Finish();
        _callTimers?.Cancel();
        _callTimers = null;
        await _watchdog.CancelAsync();
        if (notify) _signaling.NotifyHangUp(peer, id, _lifetime?.Token ?? CancellationToken.None);
        // A JSException from any step skips the steps after it in this block but not the resets
        // below.
        await Quietly(async () =>
        {
            await Sounds.StopRingtoneInAsync();
            await Sounds.StopRingtoneOutAsync();
            await Notifications.CloseIncomingCallAsync(id);
            await _peer.HangUpAsync();
            await Devices.EndCallAsync();
            if (wasCall) await Sounds.PlayCallEndedAsync();
        });
        _duration.Reset();
        _ice.Reset(false);
        Activity.Release(CallActivityKind.Direct);
        _accepting = _muted = _cameraOff = _reconnecting = _remoteVideo = _compact = _pip = false;
        _ending = false;
        if (note is not null) Snackbar.Add(note);
        StateHasChanged();
    }

    /// <summary>
    /// Only JSException is swallowed; every other exception reaches the caller.
    /// </summary>
    private static async Task Quietly(Func<Task> work)
    {
        try { await work(); }
        catch (JSException e) { Console.WriteLine($"tgCall: {e.Message}"); }
    }

    [JSInvokable]
    public Task OnLocalIce(string candidate) => InvokeAsync(async () =>
    {
        // Sent at once unless the queue keeps it for after the offer or answer.
        if (_session.IsActive && !_ice.Defer(candidate))
            await Calls.SendIceCandidateAsync(_session.PeerId, _session.Id, candidate);
    });

    /// <summary>The peer connection's state: connected starts the duration, a loss arms the watchdog.</summary>
    [JSInvokable]
    public Task OnConnectionState(string state) => InvokeAsync(async () =>
    {
        // Connection states before the answer or after the end are ignored.
        if (_session.State is not (CallState.Connecting or CallState.Connected)) return;
        if (state == "connected")
        {
            _duration.PeerConnectionEstablished();
            _duration.Started(DateTimeOffset.UtcNow);
            _session.Enter(CallState.Connected);
            _reconnecting = false;
            await _watchdog.CancelAsync();
        }
        else if (state is "disconnected" or "failed" && _callTimers is { } timers)
        {
            // Reached only after BeginAsync; if media stays lost for the watchdog's 20 seconds the
            // call ends with a hang-up notice.
            _reconnecting = true;
            await _watchdog.StartAsync(timers.Token, _ => InvokeAsync(() => EndAsync(notify: true)));
            // Only the side that placed the call sends a restart offer on failed; the other side
            // answers it through OnRenegotiated.
            if (state == "failed" && _outgoing)
                await Calls.CallRenegotiateAsync(_session.PeerId, _session.Id, await _peer.RestartOfferAsync(), true);
        }
        StateHasChanged();
    });

    [JSInvokable]
    public Task OnRemoteVideo(bool present) => InvokeAsync(() =>
    {
        _remoteVideo = present;
        StateHasChanged();
    });

    [JSInvokable]
    public Task OnPictureInPictureLeft() => InvokeAsync(() =>
    {
        _pip = false;
        StateHasChanged();
    });

    private async Task ToggleMuteAsync()
    {
        _muted = !_muted;
        await _peer.SetMutedAsync(_muted);
    }

    private async Task ToggleCameraAsync()
    {
        _cameraOff = !_cameraOff;
        await _peer.SetVideoEnabledAsync(!_cameraOff);
    }

    private Task SwitchCameraAsync() => _peer.SwitchCameraAsync();

    private async Task TogglePictureInPictureAsync()
    {
        if (_pip) await _peer.ExitPictureInPictureAsync();
        // True only when it was off and entering succeeded; the browser leaving on its own is
        // reported by OnPictureInPictureLeft.
        _pip = !_pip && await _peer.EnterPictureInPictureAsync();
    }

    private async Task ToggleCompactAsync()
    {
        _compact = !_compact;
        await _peer.SetCompactAsync(_compact);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing while started tears down as on sign-out before the JavaScript reference is
        // released.
        if (_lifetime is not null) await StopAsync();
        _self?.Dispose();
    }
}
