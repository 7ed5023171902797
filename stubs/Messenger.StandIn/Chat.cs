// Part of the messenger stand-in server. Replaces the real server's chat REST API: profile and
// people directory, direct chats and groups, history and threads, edits, deletions, reactions,
// read markers, the catch-up /sync feed and account data. Changes are pushed through the hub.
using System.Text;
using System.Text.Json;
using Messenger.Contracts;
using Messenger.Contracts.Chats;
using Messenger.Contracts.Conversations;
using Messenger.Contracts.Reactions;

namespace Messenger.StandIn;

public static class Chat
{
    private const int DefaultPageSize = 50;

    public static void MapChat(this WebApplication app)
    {
        var api = app.MapGroup("").RequireUser(agreementGate: true);

        api.MapGet("/me", (HttpContext context, Store store) =>
        {
            lock (store.Gate) return Store.ToDto(store.Users[context.UserId()]);
        });

        // The directory: everyone but me, or with ?query= the user with exactly that phone.
        api.MapGet("/users", (string? query, HttpContext context, Store store) =>
        {
            var me = context.UserId();
            string? phone = null;
            if (query is not null && !KyrgyzPhoneNumber.TryNormalize(query, out phone)) return Results.Ok(Array.Empty<UserDto>());
            lock (store.Gate)
                return Results.Ok(store.Users.Values.Where(u => u.Id != me && (phone is null || u.Phone == phone))
                    .OrderBy(u => u.Name).Select(Store.ToDto).ToList());
        });

        // Nobody has an avatar here.
        api.MapGet("/users/{id:guid}/avatar", () => Results.NotFound());

        api.MapPost("/chats/direct/{userId:guid}", async (Guid userId, HttpContext context, Store store, Push push) =>
        {
            var me = context.UserId();
            var outbox = new Outbox();
            StartDirectResponse response;
            lock (store.Gate)
            {
                if (userId == me || !store.Users.TryGetValue(userId, out var other)) return Results.NotFound();
                response = new StartDirectResponse(store.Direct(me, userId, outbox).Id, other.Phone);
            }
            await push.Send(outbox);
            return Results.Ok(response);
        });

        api.MapPost("/chats/group", async (HttpContext context, Store store, Push push) =>
        {
            var outbox = new Outbox();
            var conversation = new Conversation { Id = Guid.NewGuid(), Type = "Group" };
            conversation.Members.Add(new Member { UserId = context.UserId(), Role = "owner" });
            lock (store.Gate)
            {
                store.Conversations[conversation.Id] = conversation;
                store.Touch(conversation);
                store.Changed(conversation, outbox);
            }
            await push.Send(outbox);
            return Results.Ok(new CreatedConversationDto(conversation.Id));
        });

        api.MapGet("/conversations", (HttpContext context, Store store) =>
        {
            var me = context.UserId();
            lock (store.Gate)
                return store.ConversationsOf(me).Select(c => store.Summary(c, me))
                    .OrderByDescending(s => s.LastMessageAt ?? store.Conversations[s.Id].CreatedAt).ToList();
        });

        // Main history without thread replies and deleted messages.
        api.MapGet("/conversations/{id:guid}/messages", (Guid id, long? before, int? limit, HttpContext context, Store store) =>
            Page(store, id, context.UserId(), m => m.Relation?.ThreadRootId is null, before, limit));

        api.MapGet("/conversations/{id:guid}/threads/{rootId:guid}", (Guid id, Guid rootId, long? before, int? limit, HttpContext context, Store store) =>
            Page(store, id, context.UserId(), m => m.Relation?.ThreadRootId == rootId, before, limit));

        api.MapPut("/conversations/{id:guid}/title", async (Guid id, SetConversationTitleRequest request, HttpContext context, Store store, Push push) =>
        {
            var outbox = new Outbox();
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation) return Results.NotFound();
                if (conversation.Type != "Group" || string.IsNullOrWhiteSpace(request.Title)) return Results.BadRequest();
                conversation.Title = request.Title.Trim();
                store.Touch(conversation);
                store.Changed(conversation, outbox);
            }
            await push.Send(outbox);
            return Results.NoContent();
        });

        api.MapGet("/conversations/{id:guid}/members", (Guid id, HttpContext context, Store store) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation) return Results.NotFound();
                return Results.Ok(conversation.Members.Select(m => new MemberDto(m.UserId, store.Users[m.UserId].Name, m.Role,
                    store.Users[m.UserId].Phone, m.UserId == me ? null : m.ReadReceiptSeq)).ToList());
            }
        });

        api.MapPost("/conversations/{id:guid}/members", async (Guid id, AddMembersRequest request, HttpContext context, Store store, Push push) =>
        {
            var outbox = new Outbox();
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation) return Results.NotFound();
                if (conversation.Type != "Group" || !request.UserIds.All(store.Users.ContainsKey)) return Results.BadRequest();
                foreach (var userId in request.UserIds.Distinct().Where(u => conversation.Member(u) is null))
                    conversation.Members.Add(new Member { UserId = userId, Role = "member" });
                store.Touch(conversation);
                store.Changed(conversation, outbox);
            }
            await push.Send(outbox);
            return Results.NoContent();
        });

        api.MapPut("/conversations/{id:guid}/messages/{messageId:guid}", async (Guid id, Guid messageId, EditMessageRequest request, HttpContext context, Store store, Push push) =>
        {
            var outbox = new Outbox();
            MessageDto edited;
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation
                    || conversation.Find(messageId) is not { DeletedAt: null } message) return Results.NotFound();
                if (message.SenderId != context.UserId()) return Results.StatusCode(StatusCodes.Status403Forbidden);
                if (string.IsNullOrWhiteSpace(request.Content)) return Results.BadRequest();
                message.Content = request.Content;
                message.EditedAt = DateTimeOffset.UtcNow;
                store.Touch(conversation, message);
                Store.MessageToMembers(conversation, message, "MessageEdited", outbox);
                store.Changed(conversation, outbox);
                edited = Store.ToDto(conversation, message, context.UserId());
            }
            await push.Send(outbox);
            return Results.Ok(edited);
        });

        api.MapDelete("/conversations/{id:guid}/messages/{messageId:guid}", async (Guid id, Guid messageId, HttpContext context, Store store, Push push) =>
        {
            var outbox = new Outbox();
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation
                    || conversation.Find(messageId) is not { DeletedAt: null } message) return Results.NotFound();
                if (message.SenderId != context.UserId()) return Results.StatusCode(StatusCodes.Status403Forbidden);
                message.DeletedAt = DateTimeOffset.UtcNow;
                message.Content = "";
                foreach (var member in conversation.Members) outbox.Add(member.UserId, "MessageDeleted", id, messageId);
                // A thread reply also changes its root's thread summary.
                if (message.Relation?.ThreadRootId is { } rootId && conversation.Find(rootId) is { } root)
                {
                    store.Touch(conversation, message, root);
                    Store.MessageToMembers(conversation, root, "MessageEdited", outbox);
                }
                else store.Touch(conversation, message);
                store.Changed(conversation, outbox);
            }
            await push.Send(outbox);
            return Results.NoContent();
        });

        // Toggles the caller's reaction with this emoji.
        api.MapPost("/conversations/{id:guid}/messages/{messageId:guid}/reactions", async (Guid id, Guid messageId, ReactionRequest request, HttpContext context, Store store, Push push) =>
        {
            var me = context.UserId();
            var outbox = new Outbox();
            ReactionDeltaDto delta;
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation
                    || conversation.Find(messageId) is not { DeletedAt: null } message) return Results.NotFound();
                if (string.IsNullOrWhiteSpace(request.Emoji)) return Results.BadRequest();
                var index = message.Reactions.FindIndex(r => r.Emoji == request.Emoji);
                if (index < 0)
                {
                    message.Reactions.Add((request.Emoji, []));
                    index = message.Reactions.Count - 1;
                }
                var users = message.Reactions[index].Users;
                var added = !users.Remove(me);
                if (added) users.Add(me);
                else if (users.Count == 0) message.Reactions.RemoveAt(index);
                store.Touch(conversation, message);
                delta = new ReactionDeltaDto(id, messageId, request.Emoji, me, added, users.Count);
                foreach (var member in conversation.Members) outbox.Add(member.UserId, "ReactionChanged", delta);
            }
            await push.Send(outbox);
            return Results.Ok(delta);
        });

        api.MapGet("/conversations/{id:guid}/reactions", (Guid id, HttpContext context, Store store) =>
        {
            var me = context.UserId();
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation) return Results.NotFound();
                return Results.Ok(conversation.Messages.Where(m => m.DeletedAt is null)
                    .SelectMany(m => m.Reactions.Select(r => new ReactionDto(m.Id, r.Emoji, r.Users.Count, r.Users.Contains(me))))
                    .ToList());
            }
        });

        api.MapPost("/conversations/{id:guid}/read_markers", async (Guid id, SetReadMarkersRequest request, HttpContext context, Store store, Push push) =>
        {
            var me = context.UserId();
            var outbox = new Outbox();
            ReadMarkersDto markers;
            lock (store.Gate)
            {
                if (Mine(store, id, context) is not { } conversation) return Results.NotFound();
                var member = conversation.Member(me)!;
                var (receipt, fullyRead) = (member.ReadReceiptSeq, member.FullyReadSeq);
                if (request.ReadReceiptSeq is { } readSeq)
                    member.ReadReceiptSeq = Math.Max(member.ReadReceiptSeq, Math.Min(readSeq, conversation.LastSeq));
                if (request.FullyReadToEnd) member.FullyReadSeq = conversation.LastSeq;
                else if (request.FullyReadSeq is { } fullySeq)
                    member.FullyReadSeq = Math.Max(member.FullyReadSeq, Math.Min(fullySeq, conversation.LastSeq));
                if (member.ReadReceiptSeq != receipt)
                    foreach (var other in conversation.Members.Where(m => m.UserId != me))
                        outbox.Add(other.UserId, "ReadReceiptChanged", new ReadReceiptDto(id, me, member.ReadReceiptSeq));
                if (member.FullyReadSeq != fullyRead)
                    outbox.Add(me, "FullyReadChanged", new FullyReadMarkerDto(id, member.FullyReadSeq));
                store.Touch(conversation);
                outbox.Add(me, "ConversationChanged", store.Summary(conversation, me));
                markers = Markers(conversation, me);
            }
            await push.Send(outbox);
            return Results.Ok(markers);
        });

        api.MapGet("/conversations/{id:guid}/read_markers", (Guid id, HttpContext context, Store store) =>
        {
            lock (store.Gate)
                return Mine(store, id, context) is { } conversation
                    ? Results.Ok(Markers(conversation, context.UserId())) : Results.NotFound();
        });

        api.MapGet("/sync", Sync);

        api.MapGet("/account_data", (HttpContext context, Store store) =>
        {
            var me = context.UserId();
            lock (store.Gate)
                return new AccountDataSnapshotDto(
                    store.GlobalData.Where(d => d.Key.User == me && d.Value.Content.ValueKind != JsonValueKind.Null)
                        .Select(d => new AccountDataDto(d.Key.Type, d.Value.Content)).ToList(),
                    store.ConversationData.Where(d => d.Key.User == me && d.Value.Content.ValueKind != JsonValueKind.Null)
                        .Select(d => new ConversationAccountDataDto(d.Key.Conversation, d.Key.Type, d.Value.Content)).ToList());
        });

        // The body is the raw JSON value; null (or no body) deletes the entry.
        api.MapPut("/account_data/{type}", async (string type, HttpContext context, Store store) =>
        {
            if (await ReadValue(context.Request) is not { } value) return Results.BadRequest();
            lock (store.Gate) store.GlobalData[(context.UserId(), type)] = new AccountDataEntry(value, store.Bump());
            return Results.NoContent();
        });

        api.MapPut("/conversations/{id:guid}/account_data/{type}", async (Guid id, string type, HttpContext context, Store store) =>
        {
            if (await ReadValue(context.Request) is not { } value) return Results.BadRequest();
            lock (store.Gate)
            {
                if (Mine(store, id, context) is null) return Results.NotFound();
                store.ConversationData[(context.UserId(), id, type)] = new AccountDataEntry(value, store.Bump());
            }
            return Results.NoContent();
        });
    }

    /// <summary>The conversation when the caller is a member; else null. Call under the lock.</summary>
    private static Conversation? Mine(Store store, Guid id, HttpContext context) =>
        store.Conversations.GetValueOrDefault(id) is { } conversation && conversation.Member(context.UserId()) is not null
            ? conversation : null;

    private static ReadMarkersDto Markers(Conversation conversation, Guid me)
    {
        var member = conversation.Member(me)!;
        var others = conversation.Members.Where(m => m.UserId != me).Select(m => m.ReadReceiptSeq).ToList();
        return new ReadMarkersDto(member.ReadReceiptSeq, member.FullyReadSeq, others.Count == 0 ? null : others.Max());
    }

    /// <summary>
    /// The newest `limit` matching messages older than seq `before`, oldest first. Start echoes
    /// `before`; End is the `before` for the next older page, null when there is none.
    /// </summary>
    private static IResult Page(Store store, Guid id, Guid me, Func<Message, bool> filter, long? before, int? limit)
    {
        lock (store.Gate)
        {
            if (store.Conversations.GetValueOrDefault(id) is not { } conversation || conversation.Member(me) is null)
                return Results.NotFound();
            var matching = conversation.Messages
                .Where(m => m.DeletedAt is null && filter(m) && (before is null || m.Seq < before)).ToList();
            var chunk = matching.TakeLast(Math.Clamp(limit ?? DefaultPageSize, 1, 500)).ToList();
            var end = chunk.Count < matching.Count ? chunk[0].Seq.ToString() : null;
            return Results.Ok(new MessagePageDto(chunk.Select(m => Store.ToDto(conversation, m, me)).ToList(), before?.ToString(), end));
        }
    }

    /// <summary>
    /// Without `since`: every conversation of mine with its newest `limit` messages. With it:
    /// only conversations changed since, with the messages changed since (deletions carry
    /// DeletedAt) and changed account data. A conversation with more than `limit` messages comes
    /// back Limited, PrevBatch being the `before` for /messages. 400 for an unreadable cursor.
    /// </summary>
    private static IResult Sync(string? since, int? limit, HttpContext context, Store store)
    {
        var me = context.UserId();
        var take = Math.Clamp(limit ?? 100, 1, 1000);
        lock (store.Gate)
        {
            long from = 0;
            if (since is not null && !TryReadCursor(store, since, out from)) return Results.BadRequest();
            // An initial sync leaves deleted entries out.
            bool Fresh(long version, bool deleted) => from == 0 ? !deleted : version > from;

            var conversations = new List<SyncConversationDto>();
            foreach (var conversation in store.ConversationsOf(me))
            {
                var data = store.ConversationData
                    .Where(d => d.Key.User == me && d.Key.Conversation == conversation.Id
                        && Fresh(d.Value.Version, d.Value.Content.ValueKind == JsonValueKind.Null))
                    .Select(d => new AccountDataDto(d.Key.Type, d.Value.Content)).ToList();
                if (from > 0 && conversation.Version <= from && data.Count == 0) continue;
                var changed = conversation.Messages.Where(m => Fresh(m.Version, m.DeletedAt is not null)).ToList();
                var messages = changed.TakeLast(take).ToList();
                var limited = messages.Count < changed.Count;
                conversations.Add(new SyncConversationDto(conversation.Id, store.Summary(conversation, me),
                    messages.Select(m => Store.ToDto(conversation, m, me)).ToList(), limited,
                    limited ? messages[0].Seq.ToString() : null, false, data));
            }
            var global = store.GlobalData
                .Where(d => d.Key.User == me && Fresh(d.Value.Version, d.Value.Content.ValueKind == JsonValueKind.Null))
                .Select(d => new AccountDataDto(d.Key.Type, d.Value.Content)).ToList();
            var cursor = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{store.Epoch}:{store.Version}"));
            return Results.Ok(new SyncResponseDto(cursor, conversations, global));
        }
    }

    private static bool TryReadCursor(Store store, string cursor, out long version)
    {
        version = 0;
        Span<byte> bytes = stackalloc byte[cursor.Length];
        if (!Convert.TryFromBase64String(cursor, bytes, out var length)) return false;
        var parts = Encoding.UTF8.GetString(bytes[..length]).Split(':');
        return parts.Length == 2 && parts[0] == store.Epoch && long.TryParse(parts[1], out version)
            && version >= 0 && version <= store.Version;
    }

    /// <summary>The raw JSON body; an empty body reads as null. Null for a body that is not JSON.</summary>
    private static async Task<JsonElement?> ReadValue(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        try
        {
            return JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(text) ? "null" : text);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
