// Part of the messenger stand-in server. Replaces the real server's direct-call signalling: the
// call hub (/hubs/call) relays offers, answers, ICE candidates and hang-ups between the two users'
// connections, keeps a ring for a connection that joins late, ends a ring nobody answers and a call
// whose heartbeats stopped or whose connection was closed (sign-out), and tells a callee's other
// connections once one of them answered. A call that rang at the callee and ended leaves a "Call"
// message from the caller in the two users' direct chat.
// GET /calls/ice-config lists no ICE servers: on one machine host candidates are enough.
using Messenger.Contracts;
using Messenger.Contracts.Calls;
using Microsoft.AspNetCore.SignalR;

namespace Messenger.StandIn;

public sealed class DirectCall
{
    public required string Id { get; init; }
    public required Guid Caller { get; init; }
    public required string CallerConnection { get; set; }
    public required Guid Callee { get; init; }
    /// <summary>The callee connection that answered; null while the call rings on all of them.</summary>
    public string? CalleeConnection { get; set; }
    public required string Offer { get; init; }
    public bool Video { get; init; }
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;

    public Guid Other(Guid user) => user == Caller ? Callee : Caller;
}

/// <summary>Calls and call-hub connections of every user, under the store's Gate.</summary>
public sealed class CallBook(Store store, IHubContext<CallHub> hub, Push push)
{
    public static readonly TimeSpan RingTimeout = TimeSpan.FromSeconds(60);
    /// <summary>An answered call with no heartbeat for this long is over.</summary>
    public static readonly TimeSpan InCallTimeout = TimeSpan.FromSeconds(45);

    public Dictionary<Guid, HashSet<string>> Connections { get; } = [];
    public Dictionary<string, DirectCall> Calls { get; } = [];

    public HashSet<string> Of(Guid user) => Connections.TryGetValue(user, out var set) ? set : Connections[user] = [];

    /// <summary>Where an event for this party of the call goes: the engaged connection, else all of the callee's.</summary>
    public IEnumerable<string> Targets(DirectCall call, Guid user) =>
        user == call.Caller ? [call.CallerConnection] : call.CalleeConnection is { } c ? [c] : Of(user).ToList();

    /// <summary>Sends the call events, then the chat events (a call record) if any.</summary>
    public async Task Send(List<(IEnumerable<string> To, string Method, object?[] Args)> outbox, Outbox? chat = null)
    {
        foreach (var (to, method, args) in outbox)
            await hub.Clients.Clients(to.ToList()).SendCoreAsync(method, args);
        if (chat is not null) await push.Send(chat);
    }

    /// <summary>Removes the call and posts its record from the caller into the direct chat of the two. Call under the Gate.</summary>
    public void End(DirectCall call, Outbox chat)
    {
        Calls.Remove(call.Id);
        var conversation = store.Direct(call.Caller, call.Callee, chat);
        store.Post(conversation, new Message
        {
            Id = Guid.NewGuid(), SenderId = call.Caller, ClientMessageId = Guid.NewGuid(), Seq = ++conversation.LastSeq,
            Content = "", Type = "Call",
        }, chat);
    }

    /// <summary>Ends the call with "timeout" once it rang too long unanswered or lost its heartbeat.</summary>
    public async Task Watch(string callId)
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            var outbox = new List<(IEnumerable<string>, string, object?[])>();
            var chat = new Outbox();
            lock (store.Gate)
            {
                if (!Calls.TryGetValue(callId, out var call)) return;
                var limit = call.CalleeConnection is null ? RingTimeout : InCallTimeout;
                if (DateTimeOffset.UtcNow - call.LastSeen < limit) continue;
                End(call, chat);
                outbox.Add((Targets(call, call.Caller), "CallEnded", [call.Callee, callId, "timeout"]));
                outbox.Add((Targets(call, call.Callee), "CallEnded", [call.Caller, callId, "timeout"]));
            }
            await Send(outbox, chat);
        }
    }
}

public sealed class CallHub(Store store, CallBook book) : Hub
{
    private Guid Me => Guid.Parse(Context.UserIdentifier!);

    private string Label => Context.GetHttpContext()?.Request.Headers.UserAgent.ToString().Contains("Mobile") == true ? "телефон" : "браузер";

    public override Task OnConnectedAsync()
    {
        lock (store.Gate) book.Of(Me).Add(Context.ConnectionId);
        return Task.CompletedTask;
    }

    /// <summary>A connection the client closed (sign-out) hangs up the calls it holds; one that
    /// dropped keeps them for its reconnect until the heartbeat timeout.</summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var outbox = new List<(IEnumerable<string>, string, object?[])>();
        var chat = new Outbox();
        lock (store.Gate)
        {
            book.Of(Me).Remove(Context.ConnectionId);
            if (exception is null)
                foreach (var call in book.Calls.Values.Where(c => c.CallerConnection == Context.ConnectionId || c.CalleeConnection == Context.ConnectionId).ToList())
                {
                    book.End(call, chat);
                    outbox.Add((book.Targets(call, call.Other(Me)), "CallEnded", [Me, call.Id, "hangup"]));
                }
        }
        await book.Send(outbox, chat);
    }

    /// <summary>The call that rings for this user and is not answered yet, for a connection that missed the offer.</summary>
    public RingingCallDto? GetRingingCall()
    {
        lock (store.Gate)
            return book.Calls.Values.Where(c => c.Callee == Me && c.CalleeConnection is null)
                .Select(c => new RingingCallDto(c.Caller, store.Users[c.Caller].Name, c.Id, c.Offer, c.Video))
                .FirstOrDefault();
    }

    /// <summary>False when the callee has no connection; else the offer rings on all of them.</summary>
    public async Task<bool> CallOffer(Guid toUserId, string? callId, string sdpOffer, bool isVideo)
    {
        List<string> targets;
        string name;
        lock (store.Gate)
        {
            targets = book.Of(toUserId).ToList();
            if (targets.Count == 0 || toUserId == Me || string.IsNullOrEmpty(callId) || book.Calls.ContainsKey(callId)) return false;
            name = store.Users[Me].Name;
            book.Calls[callId] = new DirectCall
            {
                Id = callId, Caller = Me, CallerConnection = Context.ConnectionId, Callee = toUserId,
                Offer = sdpOffer, Video = isVideo,
            };
        }
        _ = book.Watch(callId);
        await Clients.Clients(targets).SendAsync("IncomingCall", Me, name, callId, sdpOffer, isVideo);
        return true;
    }

    /// <summary>The first answer wins: the call goes on between the two engaged connections and the callee's others stop ringing.</summary>
    public async Task<bool> CallAnswer(Guid toUserId, string? callId, string sdpAnswer)
    {
        var outbox = new List<(IEnumerable<string>, string, object?[])>();
        lock (store.Gate)
        {
            if (Find(callId, toUserId) is not { } call || call.Callee != Me || call.CalleeConnection is not null) return false;
            call.CalleeConnection = Context.ConnectionId;
            call.LastSeen = DateTimeOffset.UtcNow;
            outbox.Add(([call.CallerConnection], "CallAnswered", [Me, call.Id, sdpAnswer]));
            outbox.Add((Others(), "CallHandledElsewhere", [call.Id, "accepted", Context.ConnectionId, Label]));
        }
        await book.Send(outbox);
        return true;
    }

    public Task<bool> SendIceCandidate(Guid toUserId, string? callId, string candidate) =>
        Relay(toUserId, callId, "RemoteIceCandidate", candidate);

    public Task<bool> CallRenegotiate(Guid toUserId, string? callId, string sdp, bool isOffer) =>
        Relay(toUserId, callId, "CallRenegotiated", sdp, isOffer);

    /// <summary>Keeps an answered call alive; the sender's current connection becomes its engaged one.</summary>
    public bool CallHeartbeat(Guid toUserId, string? callId)
    {
        lock (store.Gate)
        {
            if (Find(callId, toUserId) is not { CalleeConnection: not null } call) return false;
            if (Me == call.Caller) call.CallerConnection = Context.ConnectionId;
            else call.CalleeConnection = Context.ConnectionId;
            call.LastSeen = DateTimeOffset.UtcNow;
            return true;
        }
    }

    /// <summary>Either side ends the call; a caller's hang-up stops the ring on all the callee's connections.</summary>
    public async Task HangUp(Guid toUserId, string? callId)
    {
        var outbox = new List<(IEnumerable<string>, string, object?[])>();
        var chat = new Outbox();
        lock (store.Gate)
        {
            if (Find(callId, toUserId) is not { } call) return;
            book.End(call, chat);
            outbox.Add((book.Targets(call, toUserId), "CallEnded", [Me, call.Id, "hangup"]));
        }
        await book.Send(outbox, chat);
    }

    /// <summary>The callee declines ("declined") or is busy ("busy"): the caller hears why, the callee's other connections stop ringing.
    /// A busy callee was in another call, so no call happened: it leaves no record.</summary>
    public async Task RejectCall(Guid toUserId, string? callId, string reason)
    {
        var outbox = new List<(IEnumerable<string>, string, object?[])>();
        var chat = new Outbox();
        lock (store.Gate)
        {
            if (Find(callId, toUserId) is not { } call || call.Callee != Me || call.CalleeConnection is not null) return;
            if (reason == "busy") book.Calls.Remove(call.Id);
            else book.End(call, chat);
            outbox.Add(([call.CallerConnection], "CallRejected", [Me, call.Id, reason]));
            outbox.Add((Others(), "CallHandledElsewhere", [call.Id, "declined", Context.ConnectionId, Label]));
        }
        await book.Send(outbox, chat);
    }

    private async Task<bool> Relay(Guid toUserId, string? callId, string method, params object?[] rest)
    {
        List<string> targets;
        lock (store.Gate)
        {
            if (Find(callId, toUserId) is not { } call) return false;
            targets = book.Targets(call, toUserId).ToList();
        }
        await Clients.Clients(targets).SendCoreAsync(method, [Me, callId, .. rest]);
        return true;
    }

    /// <summary>The call with this id between this user and toUserId.</summary>
    private DirectCall? Find(string? callId, Guid toUserId) =>
        callId is not null && book.Calls.TryGetValue(callId, out var call)
        && (call.Caller == Me || call.Callee == Me) && call.Other(Me) == toUserId ? call : null;

    private List<string> Others() => book.Of(Me).Where(c => c != Context.ConnectionId).ToList();
}

public static class CallRoutes
{
    public static void MapCalls(this WebApplication app)
    {
        app.MapGroup("/calls").RequireUser(agreementGate: true).MapGet("/ice-config", () => Array.Empty<IceServer>());
        app.MapHub<CallHub>("/hubs/call");
    }
}
