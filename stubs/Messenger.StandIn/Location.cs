// Part of the messenger stand-in server. Replaces the real server's location surface: map tiles
// (drawn here as plain PNGs, as there is no internet for OpenStreetMap), live location updates and
// stops. Location messages come from the phone apps, so POST /stand-in/location sends one as any
// user; every change is pushed through the hub.
using System.IO.Compression;
using Messenger.Contracts;

namespace Messenger.StandIn;

/// <summary>Stand-in test route body: who sends a location into which chat; LiveSeconds null for a fixed point.</summary>
public sealed record StandInLocationRequest(string Sender, Guid Chat, double Latitude, double Longitude, double Accuracy,
    int? LiveSeconds);

public static class Location
{
    public static void MapLocation(this WebApplication app)
    {
        // Loaded by <img>, so without a bearer.
        app.MapGet("/tiles/{z:int}/{x:int}/{y:int}.png", (int z, int x, int y, HttpContext context) =>
        {
            context.Response.Headers.CacheControl = "public, max-age=86400";
            return Results.File(Tile(z, x, y), "image/png");
        });

        var api = app.MapGroup("").RequireUser(agreementGate: true);
        api.MapPut("/messages/{id:guid}/location", (Guid id, UpdateLiveLocationRequest request, HttpContext context, Store store, Push push) =>
            Change(id, context, store, push, location => location with
            {
                Latitude = request.Latitude, Longitude = request.Longitude,
                AccuracyM = Math.Clamp(request.AccuracyM, 0, 10_000), RecordedAt = request.RecordedAt,
            }));
        api.MapPost("/messages/{id:guid}/location/stop", (Guid id, HttpContext context, Store store, Push push) =>
            Change(id, context, store, push, location => location with { StoppedAt = DateTimeOffset.UtcNow }));

        app.MapPost("/stand-in/location", async (StandInLocationRequest request, Store store, Push push) =>
        {
            if (request.LiveSeconds is { } seconds && !LiveLocationPeriods.IsSupported(seconds)) return Results.BadRequest();
            var outbox = new Outbox();
            lock (store.Gate)
            {
                var sender = store.FindByPhone(request.Sender);
                var conversation = store.Conversations.GetValueOrDefault(request.Chat);
                if (sender is null || conversation?.Member(sender.Id) is null) return Results.NotFound();
                var now = DateTimeOffset.UtcNow;
                var message = new Message
                {
                    Id = Guid.NewGuid(), SenderId = sender.Id, ClientMessageId = Guid.NewGuid(), Seq = ++conversation.LastSeq,
                    Content = "", Type = "Location",
                    Location = new LocationMessageDto(LocationMessageDto.CurrentVersion, request.Latitude, request.Longitude,
                        request.Accuracy, now, request.LiveSeconds is { } live ? now.AddSeconds(live) : null),
                };
                store.Post(conversation, message, outbox);
            }
            await push.Send(outbox);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Changes the sender's live location message and pushes MessageEdited: 404 unknown, 403 not
    /// the sender, 409 not live (a fixed point, stopped or past LiveUntil).
    /// </summary>
    private static async Task<IResult> Change(Guid id, HttpContext context, Store store, Push push,
        Func<LocationMessageDto, LocationMessageDto> change)
    {
        var me = context.UserId();
        var outbox = new Outbox();
        MessageDto changed;
        lock (store.Gate)
        {
            var conversation = store.ConversationsOf(me).FirstOrDefault(c => c.Find(id) is { DeletedAt: null });
            if (conversation?.Find(id) is not { } message) return Results.NotFound();
            if (message.SenderId != me) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (message.Location is not { LiveUntil: { } until, StoppedAt: null } location || until <= DateTimeOffset.UtcNow)
                return Results.Conflict();
            message.Location = change(location);
            store.Touch(conversation, message);
            Store.MessageToMembers(conversation, message, "MessageEdited", outbox);
            changed = Store.ToDto(conversation, message, me);
        }
        await push.Send(outbox);
        return Results.Ok(changed);
    }

    /// <summary>A 256-px tile: a flat colour taken from its coordinates, a light 64-px grid and a darker edge.</summary>
    private static byte[] Tile(int z, int x, int y)
    {
        const int size = 256;
        var (r, g, b) = ((byte)(214 + x * 37 % 30), (byte)(222 + y * 53 % 26), (byte)(196 + (x + y + z) % 2 * 24));
        var raw = new byte[size * (1 + size * 3)];
        for (var row = 0; row < size; row++)
            for (var col = 0; col < size; col++)
            {
                var i = row * (1 + size * 3) + 1 + col * 3;
                var shade = row == 0 || col == 0 ? 0.7 : row % 64 == 0 || col % 64 == 0 ? 0.9 : 1;
                (raw[i], raw[i + 1], raw[i + 2]) = ((byte)(r * shade), (byte)(g * shade), (byte)(b * shade));
            }
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        Chunk(png, "IHDR", [0, 0, 1, 0, 0, 0, 1, 0, 8, 2, 0, 0, 0]);
        using (var data = new MemoryStream())
        {
            using (var zlib = new ZLibStream(data, CompressionLevel.Fastest)) zlib.Write(raw);
            Chunk(png, "IDAT", data.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. type.Select(c => (byte)c), .. data];
        png.Write(BigEndian((uint)data.Length));
        png.Write(body);
        var crc = 0xFFFFFFFFu;
        foreach (var value in body)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        png.Write(BigEndian(~crc));
    }

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
