// Part of the messenger stand-in server. Replaces the real server's media API: resumable uploads
// (create per conversation, PATCH chunks at Upload-Offset, HEAD to resume, DELETE to cancel) that
// end in a "File" message, or a "Voice" one for a recorded clip; short-lived tickets; the bytes by
// ticket, with Range. A thumbnail is the original image itself (the browser scales it); a video
// has no poster. Everything lives in memory behind the Store's Gate.
using Messenger.Contracts;

namespace Messenger.StandIn;

public sealed record StoredFile(string Name, string ContentType, byte[] Bytes, MediaMetadataDto Media);

public sealed class UploadSession
{
    public required Guid Id { get; init; }
    public required Guid UserId { get; init; }
    public required Guid ConversationId { get; init; }
    public required StartUploadRequest Request { get; init; }
    public required MemoryStream Received { get; init; }
    public DateTimeOffset ExpiresAt { get; init; } = DateTimeOffset.UtcNow.AddHours(1);
    public MessageDto? Message { get; set; }
}

/// <summary>Upload sessions and media tickets. Use under Store.Gate.</summary>
public sealed class MediaState
{
    public Dictionary<Guid, UploadSession> Uploads { get; } = [];
    public Dictionary<string, (Guid MessageId, DateTimeOffset ExpiresAt)> Tickets { get; } = [];
}

public static class Media
{
    private const int ChunkBytes = 256 * 1024;
    private const int MaxTickets = 100;
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);

    public static void MapMedia(this WebApplication app)
    {
        var api = app.MapGroup("").RequireUser(agreementGate: true);

        // Tickets only for messages the caller can read that carry a file; others are left out.
        api.MapPost("/media/tickets", (MediaTicketsRequest request, HttpContext context, Store store, MediaState media) =>
        {
            var me = context.UserId();
            var tickets = new List<MediaTicketEntryDto>();
            lock (store.Gate)
                foreach (var id in request.MessageIds.Distinct().Take(MaxTickets))
                {
                    if (store.ConversationsOf(me).Select(c => c.Find(id)).FirstOrDefault(m => m is not null) is not
                        { DeletedAt: null, File: not null }) continue;
                    var ticket = Guid.NewGuid().ToString("N");
                    var expires = DateTimeOffset.UtcNow + TicketLifetime;
                    media.Tickets[ticket] = (id, expires);
                    tickets.Add(new MediaTicketEntryDto(id, ticket, $"/media/{id:N}?t={ticket}", expires));
                }
            return new MediaTicketsResponse(tickets);
        });

        // Without a bearer: the ticket alone opens the file. `size` asks for a thumbnail.
        app.MapGet("/media/{id:guid}", (Guid id, string? t, int? size, Store store, MediaState media) =>
        {
            StoredFile? file = null;
            lock (store.Gate)
                if (t is not null && media.Tickets.TryGetValue(t, out var ticket) && ticket.MessageId == id
                    && ticket.ExpiresAt > DateTimeOffset.UtcNow)
                    file = store.Conversations.Values.Select(c => c.Find(id)).FirstOrDefault(m => m is not null)?.File;
            if (file is null) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (size is not null && !MediaKinds.IsInlineImage(file.ContentType)) return Results.NotFound();
            return Results.File(file.Bytes, file.ContentType, enableRangeProcessing: true);
        });

        // A repeated ClientMessageId returns the same session, so an interrupted upload resumes.
        api.MapPost("/conversations/{id:guid}/uploads", (Guid id, StartUploadRequest request, HttpContext context, Store store, MediaState media) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (store.Conversations.GetValueOrDefault(id)?.Member(me) is null) return Results.NotFound();
                if (request.Size <= 0 || string.IsNullOrWhiteSpace(request.FileName)) return Results.BadRequest();
                var session = media.Uploads.Values.FirstOrDefault(u => u.UserId == me && u.Request.ClientMessageId == request.ClientMessageId);
                if (session is null)
                {
                    session = new UploadSession
                    {
                        Id = Guid.NewGuid(), UserId = me, ConversationId = id, Request = request, Received = new MemoryStream(),
                    };
                    media.Uploads[session.Id] = session;
                }
                return Results.Ok(Dto(session));
            }
        });

        api.MapMethods("/uploads/{uploadId:guid}", ["HEAD"], (Guid uploadId, HttpContext context, Store store, MediaState media) =>
        {
            lock (store.Gate)
            {
                if (Session(media, uploadId, context) is not { } session) return Results.NotFound();
                context.Response.Headers[UploadHeaders.Offset] = session.Received.Length.ToString();
                return Results.Ok();
            }
        });

        // The body is written at Upload-Offset, which must be where the upload stands (else 409
        // with the current offset). The last byte creates the message and pushes it.
        api.MapPatch("/uploads/{uploadId:guid}", async (Guid uploadId, HttpContext context, Store store, MediaState media, Push push) =>
        {
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var outbox = new Outbox();
            UploadSessionDto result;
            lock (store.Gate)
            {
                if (Session(media, uploadId, context) is not { } session) return Results.NotFound();
                context.Response.Headers[UploadHeaders.Offset] = session.Received.Length.ToString();
                if (!long.TryParse(context.Request.Headers[UploadHeaders.Offset], out var offset) || offset != session.Received.Length)
                    return Results.Conflict();
                if (offset + body.Length > session.Request.Size) return Results.BadRequest();
                body.WriteTo(session.Received);
                context.Response.Headers[UploadHeaders.Offset] = session.Received.Length.ToString();
                if (session.Message is null && session.Received.Length == session.Request.Size
                    && store.Conversations.GetValueOrDefault(session.ConversationId) is { } conversation)
                    session.Message = Complete(store, conversation, session, outbox);
                result = Dto(session);
            }
            await push.Send(outbox);
            return Results.Ok(result);
        });

        api.MapDelete("/uploads/{uploadId:guid}", (Guid uploadId, HttpContext context, Store store, MediaState media) =>
        {
            lock (store.Gate)
                return Session(media, uploadId, context) is not null && media.Uploads.Remove(uploadId) ? Results.NoContent() : Results.NotFound();
        });
    }

    /// <summary>The caller's unexpired session. Call under the lock.</summary>
    private static UploadSession? Session(MediaState media, Guid id, HttpContext context) =>
        media.Uploads.GetValueOrDefault(id) is { } session && session.UserId == context.UserId()
            && session.ExpiresAt > DateTimeOffset.UtcNow ? session : null;

    private static UploadSessionDto Dto(UploadSession s) =>
        new(s.Id, s.Request.Size, ChunkBytes, s.Received.Length, s.ExpiresAt, s.Message);

    /// <summary>
    /// The stored message: a recorded clip (audio named voice.*, as the recorder names it) is a
    /// "Voice" message, anything else a "File". Call under the lock.
    /// </summary>
    private static MessageDto Complete(Store store, Conversation conversation, UploadSession session, Outbox outbox)
    {
        var r = session.Request;
        var voice = MediaKinds.Of(r.ContentType) == MediaKind.Audio && r.FileName.StartsWith("voice.", StringComparison.Ordinal);
        var message = new Message
        {
            Id = Guid.NewGuid(), SenderId = session.UserId, ClientMessageId = r.ClientMessageId, Seq = ++conversation.LastSeq,
            Content = "", Type = voice ? "Voice" : "File",
            File = new StoredFile(r.FileName, r.ContentType, session.Received.ToArray(),
                new MediaMetadataDto(DurationSec: r.DurationSec, Width: r.Width, Height: r.Height)),
        };
        store.Post(conversation, message, outbox);
        return Store.ToDto(conversation, message, session.UserId);
    }
}
