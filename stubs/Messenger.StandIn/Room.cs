// Part of the messenger stand-in server. Stands in for the group call media server, which can't be
// had here: no media is relayed, only who is in a room and their mic, camera and screen flags.
// POST /chats/{id}/call hands a member a signed access token; the WebSocket /stand-in/room takes only
// those tokens, sends a newcomer everyone present and tells the rest of joins, leaves and flag changes.
using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Messenger.Contracts;

namespace Messenger.StandIn;

/// <summary>One connection in a room; messages for it wait in Outgoing until its socket sends them.</summary>
public sealed class RoomPeer(string identity, string name)
{
    public string Identity { get; } = identity;
    public string Name { get; } = name;
    public bool Mic { get; set; }
    public bool Camera { get; set; }
    public bool Screen { get; set; }
    public Channel<string> Outgoing { get; } = Channel.CreateUnbounded<string>();

    public void Send(string type, RoomPeer about) => Outgoing.Writer.TryWrite(JsonSerializer.Serialize(
        new { type, identity = about.Identity, name = about.Name, mic = about.Mic, camera = about.Camera, screen = about.Screen },
        JsonSerializerOptions.Web));
}

public static class Room
{
    public const int MaxParticipants = 12;

    private sealed record Claim(Guid Room, string Identity, string Name, long Exp);
    private sealed record Flags(bool Mic, bool Camera, bool Screen);

    public static void MapRoom(this WebApplication app)
    {
        app.MapGroup("").RequireUser(agreementGate: true).MapPost("/chats/{id:guid}/call", (Guid id, HttpContext context, Store store, Tokens tokens) =>
        {
            var me = context.UserId();
            string name;
            lock (store.Gate)
            {
                if (!store.Conversations.TryGetValue(id, out var conversation) || conversation.Member(me) is null) return Results.NotFound();
                if (store.Rooms.GetValueOrDefault(id)?.Count >= MaxParticipants) return Results.Conflict();
                name = store.Users[me].Name;
            }
            var identity = $"{me:N}.{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))}";
            var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
                new Claim(id, identity, name, DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()), JsonSerializerOptions.Web));
            return Results.Ok(new CallAccessDto($"ws://{context.Request.Host}/stand-in/room", $"{payload}.{tokens.Sign(payload)}",
                id.ToString("N"), identity, MaxParticipants));
        });

        app.Map("/stand-in/room", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest
                || Open(context.RequestServices.GetRequiredService<Tokens>(), context.Request.Query["token"].ToString()) is not { } claim)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            var store = context.RequestServices.GetRequiredService<Store>();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var peer = new RoomPeer(claim.Identity, claim.Name);
            Dictionary<string, RoomPeer> room;
            lock (store.Gate)
            {
                room = store.Rooms.TryGetValue(claim.Room, out var existing) ? existing : store.Rooms[claim.Room] = [];
                room[peer.Identity] = peer;
                foreach (var other in room.Values)
                {
                    peer.Send("joined", other);
                    if (other != peer) other.Send("joined", peer);
                }
            }
            var sending = SendAllAsync(socket, peer);
            try
            {
                var buffer = new byte[4096];
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    var flags = JsonSerializer.Deserialize<Flags>(buffer.AsSpan(0, received.Count), JsonSerializerOptions.Web)!;
                    lock (store.Gate)
                    {
                        (peer.Mic, peer.Camera, peer.Screen) = (flags.Mic, flags.Camera, flags.Screen);
                        foreach (var other in room.Values) other.Send("media", peer);
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                lock (store.Gate)
                {
                    room.Remove(peer.Identity);
                    foreach (var other in room.Values) other.Send("left", peer);
                    if (room.Count == 0) store.Rooms.Remove(claim.Room);
                }
                peer.Outgoing.Writer.Complete();
            }
            await sending;
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        });
    }

    private static async Task SendAllAsync(WebSocket socket, RoomPeer peer)
    {
        try
        {
            await foreach (var message in peer.Outgoing.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
    }

    /// <summary>The claim of an unexpired token this process signed; else null.</summary>
    private static Claim? Open(Tokens tokens, string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 2 || !tokens.IsSigned(parts[0], parts[1]))
            return null;
        var claim = JsonSerializer.Deserialize<Claim>(Base64Url.DecodeFromChars(parts[0]), JsonSerializerOptions.Web);
        return claim?.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claim : null;
    }
}
