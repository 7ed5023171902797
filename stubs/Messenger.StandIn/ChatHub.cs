// Part of the messenger stand-in server. Replaces the real server's chat hub (/hubs/chat):
// sending messages and replies, typing, presence, and the delivery of every chat event to all
// connections of each member (Push).
using Messenger.Contracts;
using Microsoft.AspNetCore.SignalR;

namespace Messenger.StandIn;

/// <summary>Sends queued events to each user's connections.</summary>
public sealed class Push(IHubContext<ChatHub> hub)
{
    public async Task Send(Outbox outbox)
    {
        foreach (var (user, method, args) in outbox)
            await hub.Clients.User(user.ToString()).SendCoreAsync(method, args);
    }
}

public sealed class ChatHub(Store store, Push push) : Hub
{
    private Guid Me => Guid.Parse(Context.UserIdentifier!);

    public override Task OnConnectedAsync() => Presence(+1);

    public override Task OnDisconnectedAsync(Exception? exception) => Presence(-1);

    /// <summary>Tells users who share a chat when this user's first connection opens or last one closes.</summary>
    private Task Presence(int delta)
    {
        var outbox = new Outbox();
        lock (store.Gate)
        {
            var count = store.Connections.GetValueOrDefault(Me) + delta;
            store.Connections[Me] = count;
            if (count == (delta > 0 ? 1 : 0))
                foreach (var peer in store.ConversationsOf(Me).SelectMany(c => c.Members).Select(m => m.UserId)
                             .Where(id => id != Me).Distinct())
                    outbox.Add(peer, "PresenceChanged", Me, delta > 0);
        }
        return push.Send(outbox);
    }

    /// <summary>Events go to every member's connections, so joining only checks membership; the
    /// caller then hears which of the other members are online.</summary>
    public async Task JoinConversation(Guid conversationId)
    {
        List<Guid> online;
        lock (store.Gate)
        {
            var conversation = store.Conversations.GetValueOrDefault(conversationId);
            if (conversation?.Member(Me) is null) throw new HubException("not_a_member");
            online = conversation.Members.Select(m => m.UserId)
                .Where(id => id != Me && store.Connections.GetValueOrDefault(id) > 0).ToList();
        }
        foreach (var userId in online) await Clients.Caller.SendAsync("PresenceChanged", userId, true);
    }

    public void LeaveConversation(Guid conversationId)
    {
    }

    public Task<MessageDto> SendMessage(Guid conversationId, Guid clientMessageId, string content) =>
        SendReply(conversationId, clientMessageId, content, null, null);

    /// <summary>
    /// A thread reply gets relation "thread" with ThreadRootId = target = the root (whose thread
    /// summary changes: MessageEdited); a plain reply gets relation "reply" to replyToId.
    /// A repeated clientMessageId returns the message already sent.
    /// </summary>
    public async Task<MessageDto> SendReply(Guid conversationId, Guid clientMessageId, string content,
        Guid? replyToId, Guid? threadRootId)
    {
        var outbox = new Outbox();
        MessageDto sent;
        lock (store.Gate)
        {
            var conversation = store.Conversations.GetValueOrDefault(conversationId);
            if (conversation?.Member(Me) is null) throw new HubException("not_a_member");
            if (conversation.Messages.Find(m => m.SenderId == Me && m.ClientMessageId == clientMessageId) is { } known)
                return Store.ToDto(conversation, known, Me);
            if (conversation.TakesMessages?.Invoke() == false) throw new HubException("chat_closed");
            if (string.IsNullOrWhiteSpace(content)) throw new HubException("empty_message");
            var target = threadRootId ?? replyToId;
            var root = target is { } id ? conversation.Find(id) : null;
            if (target is not null && (root is null || root.DeletedAt is not null)) throw new HubException("message_not_found");

            var message = new Message
            {
                Id = Guid.NewGuid(), SenderId = Me, ClientMessageId = clientMessageId, Seq = ++conversation.LastSeq,
                Content = content,
                Relation = threadRootId is { } rootId ? new MessageRelationDto("thread", rootId, rootId)
                    : replyToId is { } parent ? new MessageRelationDto("reply", parent, null) : null,
            };
            conversation.Messages.Add(message);
            if (threadRootId is not null) store.Touch(conversation, message, root!);
            else store.Touch(conversation, message);
            Store.MessageToMembers(conversation, message, "ReceiveMessage", outbox);
            // The root's summary follows the reply, so a client that counted the reply on arrival
            // ends with the server's count.
            if (threadRootId is not null) Store.MessageToMembers(conversation, root!, "MessageEdited", outbox);
            store.Changed(conversation, outbox);
            sent = Store.ToDto(conversation, message, Me);
        }
        await push.Send(outbox);
        return sent;
    }

    public Task Typing(Guid conversationId)
    {
        var outbox = new Outbox();
        lock (store.Gate)
        {
            var conversation = store.Conversations.GetValueOrDefault(conversationId);
            if (conversation?.Member(Me) is null) throw new HubException("not_a_member");
            foreach (var member in conversation.Members.Where(m => m.UserId != Me))
                outbox.Add(member.UserId, "UserTyping", conversationId, Me);
        }
        return push.Send(outbox);
    }

    public void Heartbeat()
    {
    }
}
