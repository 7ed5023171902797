// Part of the messenger stand-in server. Replaces the real server's database: users, sign-in
// codes and attempts, refresh tokens, conversations, messages and account data, all in memory
// behind one lock (Gate). Also builds the per-viewer DTOs the API and the hub send.
using System.Text.Json;
using Messenger.Contracts;

namespace Messenger.StandIn;

public sealed class User
{
    public required Guid Id { get; init; }
    public required string Phone { get; init; }
    public required string Name { get; set; }
    public string? AgreementVersion { get; set; }
}

/// <summary>A dev code "sent" to a phone: valid until ExpiresAt for AttemptsLeft wrong tries.</summary>
public sealed class CodeEntry
{
    public int AttemptsLeft { get; set; }
    public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>A reverse sign-in waiting for the phone to message the bot with Key.</summary>
public sealed class ReverseAttempt
{
    public required string Id { get; init; }
    public required string Token { get; init; }
    public required string Key { get; init; }
    public required string Slug { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string State { get; set; } = "pending";
    public string? Phone { get; set; }
}

public sealed class Member
{
    public required Guid UserId { get; init; }
    public required string Role { get; init; }
    public long ReadReceiptSeq { get; set; }
    public long FullyReadSeq { get; set; }
}

public sealed class Conversation
{
    public required Guid Id { get; init; }
    public required string Type { get; init; }
    public string? Title { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public List<Member> Members { get; } = [];
    public List<Message> Messages { get; } = [];
    public long LastSeq { get; set; }
    /// <summary>Store.Version of the latest change, for sync deltas.</summary>
    public long Version { get; set; }
    /// <summary>A ride chat's rule whether it still takes messages (Taxi.cs: while its order is open); null for other chats.</summary>
    public Func<bool>? TakesMessages { get; init; }

    public Member? Member(Guid userId) => Members.Find(m => m.UserId == userId);
    public Message? Find(Guid messageId) => Messages.Find(m => m.Id == messageId);
}

public sealed class Message
{
    public required Guid Id { get; init; }
    public required Guid SenderId { get; init; }
    public required Guid ClientMessageId { get; init; }
    public required long Seq { get; init; }
    public required string Content { get; set; }
    /// <summary>"Text", or the kind a media, voice or location message carries.</summary>
    public string Type { get; init; } = "Text";
    /// <summary>A location message's point; a live one moves and stops (Location.cs).</summary>
    public LocationMessageDto? Location { get; set; }
    /// <summary>The uploaded file of a "File" or "Voice" message (Media.cs).</summary>
    public StoredFile? File { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EditedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public MessageRelationDto? Relation { get; init; }
    /// <summary>Emoji -> users who reacted with it, in order of first use.</summary>
    public List<(string Emoji, List<Guid> Users)> Reactions { get; } = [];
    public long Version { get; set; }
}

public sealed record AccountDataEntry(JsonElement Content, long Version);

/// <summary>Hub events collected under the lock and sent after it: (user, method, arguments).</summary>
public sealed class Outbox : List<(Guid User, string Method, object?[] Args)>
{
    public void Add(Guid user, string method, params object?[] args) => Add((user, method, args));
}

public sealed class Store(IConfiguration config)
{
    public readonly Lock Gate = new();
    /// <summary>Changes the sync cursors of an earlier run, so they are rejected after a restart.</summary>
    public readonly string Epoch = Guid.NewGuid().ToString("N");
    public string RequiredVersion { get; set; } = config["Agreement:RequiredVersion"] ?? "1.1";
    /// <summary>Global event counter; sync cursors carry it.</summary>
    public long Version { get; private set; }

    public Dictionary<Guid, User> Users { get; } = [];
    public Dictionary<string, CodeEntry> Codes { get; } = [];
    public Dictionary<string, ReverseAttempt> Attempts { get; } = [];
    public Dictionary<string, Guid> RefreshTokens { get; } = [];
    public Dictionary<Guid, Conversation> Conversations { get; } = [];
    public Dictionary<(Guid User, string Type), AccountDataEntry> GlobalData { get; } = [];
    public Dictionary<(Guid User, Guid Conversation, string Type), AccountDataEntry> ConversationData { get; } = [];
    /// <summary>Open hub connections per user, for presence.</summary>
    public Dictionary<Guid, int> Connections { get; } = [];
    /// <summary>Group call rooms by conversation: who is in each (Room.cs).</summary>
    public Dictionary<Guid, Dictionary<string, RoomPeer>> Rooms { get; } = [];

    public long Bump() => ++Version;

    /// <summary>Marks the conversation and the given messages as changed now.</summary>
    public void Touch(Conversation conversation, params Message[] messages)
    {
        conversation.Version = Bump();
        foreach (var message in messages) message.Version = conversation.Version;
    }

    public User? FindByPhone(string phone) => Users.Values.FirstOrDefault(u => u.Phone == phone);

    public IEnumerable<Conversation> ConversationsOf(Guid userId) =>
        Conversations.Values.Where(c => c.Member(userId) is not null);

    /// <summary>The direct conversation of the two users; a new one is queued (ConversationChanged) to both.</summary>
    public Conversation Direct(Guid me, Guid other, Outbox outbox)
    {
        if (ConversationsOf(me).FirstOrDefault(c => c.Type == "Direct" && c.Member(other) is not null) is { } known) return known;
        var conversation = new Conversation { Id = Guid.NewGuid(), Type = "Direct" };
        conversation.Members.Add(new Member { UserId = me, Role = "member" });
        conversation.Members.Add(new Member { UserId = other, Role = "member" });
        Conversations[conversation.Id] = conversation;
        Touch(conversation);
        Changed(conversation, outbox);
        return conversation;
    }

    public static UserDto ToDto(User user) => new(user.Id, user.Phone.TrimStart('+'), user.Name, Phone: user.Phone);

    public ConversationSummaryDto Summary(Conversation c, Guid viewer)
    {
        var me = c.Member(viewer)!;
        var read = Math.Max(me.ReadReceiptSeq, me.FullyReadSeq);
        var unread = c.Messages.LongCount(m => m.Seq > read && m.SenderId != viewer && m.DeletedAt is null);
        var last = c.Messages.LastOrDefault(m => m.DeletedAt is null && m.Relation?.ThreadRootId is null);
        Guid? other = c.Type == "Direct" ? c.Members.First(m => m.UserId != viewer).UserId : null;
        var others = c.Members.Where(m => m.UserId != viewer).Select(m => Users[m.UserId].Name).ToList();
        var (title, generated) = other is { } id ? (Users[id].Name, false)
            : c.Title is { } set ? (set, false)
            : (others.Count == 0 ? "Новая группа" : string.Join(", ", others), true);
        return new ConversationSummaryDto(c.Id, c.Type, title, last?.Content, last?.CreatedAt, unread, other,
            IsTitleGenerated: generated, LastMessageType: last?.Type);
    }

    public static MessageDto ToDto(Conversation c, Message m, Guid viewer)
    {
        var replies = c.Messages.Where(r => r.Relation?.ThreadRootId == m.Id && r.DeletedAt is null).ToList();
        var thread = replies.Count == 0 ? null
            : new ThreadSummaryDto(replies.Count, replies.Max(r => r.CreatedAt), replies.Any(r => r.SenderId == viewer));
        var reactions = m.Reactions.Select(r => new ReactionDto(m.Id, r.Emoji, r.Users.Count, r.Users.Contains(viewer))).ToList();
        return new MessageDto(m.Id, c.Id, m.SenderId, m.Seq, m.Content, m.CreatedAt, m.Type, m.File?.Name, m.File?.Bytes.LongLength, m.EditedAt,
            m.File?.ContentType, DeletedAt: m.DeletedAt, Media: m.File?.Media, Relation: m.Relation, Aggregations: new MessageAggregationsDto(reactions, thread),
            Location: m.Location);
    }

    /// <summary>Adds a new message and queues it (ReceiveMessage) and the new summaries for every member.</summary>
    public void Post(Conversation c, Message m, Outbox outbox)
    {
        c.Messages.Add(m);
        Touch(c, m);
        MessageToMembers(c, m, "ReceiveMessage", outbox);
        Changed(c, outbox);
    }

    /// <summary>Queues ConversationChanged for every member, each with their own summary.</summary>
    public void Changed(Conversation c, Outbox outbox)
    {
        foreach (var member in c.Members) outbox.Add(member.UserId, "ConversationChanged", Summary(c, member.UserId));
    }

    /// <summary>Queues an event carrying the message, as each member sees it.</summary>
    public static void MessageToMembers(Conversation c, Message m, string method, Outbox outbox)
    {
        foreach (var member in c.Members) outbox.Add(member.UserId, method, ToDto(c, m, member.UserId));
    }
}
