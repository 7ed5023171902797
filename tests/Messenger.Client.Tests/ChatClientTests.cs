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

    private sealed class NoToken : IAccessTokenAccessor
    {
        public Task<string?> GetAccessTokenAsync() => Task.FromResult<string?>(null);
    }

    [Fact]
    public async Task A_chat_opened_while_offline_is_joined_when_the_connection_starts()
    {
        var joins = new List<Guid>();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(joins);
        await using var app = builder.Build();
        app.MapHub<JoinHub>("/hub");
        await app.StartAsync();
        await using var chat = new ChatClient(new NoToken());
        var id = Guid.NewGuid();

        await chat.JoinConversationAsync(id);
        await chat.ConnectAsync(app.Urls.First() + "/hub");

        Assert.Equal([id], joins);
    }
}
