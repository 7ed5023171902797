/*
 * Checks that ChatClient remembers conversation joins and sends them to the hub on connect and
 * again after a dropped connection. ServeAsync hosts the given hub type on a free loopback port
 * with a shared list that hub instances append each join to under a lock.
 */
using Messenger.Client.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Client.Tests;

/// <summary>ChatClient against a real hub on a local port that records joins.</summary>
public class ChatClientTests
{
    public sealed class JoinHub(List<Guid> joins) : Hub
    {
        public void JoinConversation(Guid id) { lock (joins) joins.Add(id); }
    }

    /// <summary>Drops the connection in the middle of its first join, as a network that fails again would.</summary>
    public sealed class DropOnceHub(List<Guid> joins) : Hub
    {
        public void JoinConversation(Guid id)
        {
            lock (joins)
            {
                joins.Add(id);
                // Only the very first join across all connections aborts; every join after it,
                // including those after reconnecting, returns normally.
                if (joins.Count > 1) return;
            }
            Context.Abort();
        }
    }

    private static async Task<WebApplication> ServeAsync<THub>(List<Guid> joins) where THub : Hub
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(joins);
        var app = builder.Build();
        app.MapHub<THub>("/hub");
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task A_chat_opened_while_offline_is_joined_when_the_connection_starts()
    {
        var joins = new List<Guid>();
        await using var app = await ServeAsync<JoinHub>(joins);
        await using var chat = new ChatClient(new NoToken());
        var id = Guid.NewGuid();

        // Joined before any connection exists, so the join must be held until connect.
        await chat.JoinConversationAsync(id);
        await chat.ConnectAsync(app.Urls.First() + "/hub");

        // Exactly one join reached the hub, sent on connect.
        Assert.Equal([id], joins);
    }

    [Fact]
    public async Task Chats_whose_joins_a_dropped_connection_broke_are_joined_after_the_reconnect()
    {
        var joins = new List<Guid>();
        await using var app = await ServeAsync<DropOnceHub>(joins);
        await using var chat = new ChatClient(new NoToken());
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();

        await chat.JoinConversationAsync(first);
        await chat.JoinConversationAsync(second);
        await chat.ConnectAsync(app.Urls.First() + "/hub");

        // Skip(1) drops the aborted join; both chats must appear among the later joins, counted
        // distinct because either may be sent more than once.
        await Poll.Eventually(() => { lock (joins) return joins.Skip(1).Distinct().Count() == 2; });
    }
}
