/*
 * Unit tests for MessageComposer and ChatTimeline thread handling, a rendered ChatView receiving a
 * live message during load, and ConversationSoundSettingsService writing a mute to account data.
 * Message builds test messages whose CreatedAt is seq minutes after the epoch and which carry a
 * thread relation when a root is given.
 */
using System.Net;
using System.Text.Json;
using Bunit;
using Messenger.Client.Core;
using Messenger.Client.Shared.Chat;
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Client.Tests;

public class ConversationTests
{
    private static readonly Guid Me = Guid.NewGuid();
    private static readonly DateTimeOffset T0 = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Seq 3 gives a time three minutes after the epoch; a thread root sets the relation's type to
    /// "thread" with the root as its target.
    /// </summary>
    private static MessageDto Message(long seq, string text = "", Guid? threadRoot = null, DateTimeOffset? editedAt = null) =>
        new(Guid.NewGuid(), Guid.Empty, Guid.NewGuid(), seq, text, T0.AddMinutes(seq), "Text", null, null, editedAt,
            Relation: threadRoot is { } root ? new MessageRelationDto("thread", root, root) : null);

    [Fact]
    public void A_reply_and_an_edit_are_submitted_with_their_targets()
    {
        var composer = new MessageComposer();
        var target = Message(1, "Как дела?");

        composer.BeginReply(target);
        // The submission carries the trimmed text and the reply target, with no edit id.
        composer.Text = " Отлично ";
        Assert.Equal(new ComposerSubmission(ComposerAction.Reply, "Отлично", null, target), composer.Snapshot());

        composer.BeginEdit(target);
        // An edit takes the target's text and id, and no reply target.
        Assert.Equal(new ComposerSubmission(ComposerAction.Edit, "Как дела?", target.Id, null), composer.Snapshot());
    }

    [Fact]
    public void A_refreshed_page_keeps_thread_replies_out_of_the_timeline_and_counts_them_on_the_root()
    {
        var timeline = new ChatTimeline(Me);
        var root = Message(1, "root");
        timeline.Load([root]);

        // The thread reply is left out of the timeline and counted on its root instead.
        timeline.Reconcile([root, Message(2, "in thread", root.Id), Message(3, "next")]);

        Assert.Equal(["root", "next"], timeline.Messages.Select(m => m.Content));
        Assert.Equal(1, timeline.Find(root.Id)!.Aggregations!.Thread!.ReplyCount);
    }

    [Fact]
    public void An_edited_reply_replaces_its_old_text_in_the_open_thread_without_counting_again()
    {
        var timeline = new ChatTimeline(Me);
        var root = Message(1, "root");
        var reply = Message(2, "old", root.Id);
        timeline.Load([root]);
        var request = timeline.OpenThread(root);
        timeline.FillThread(request, [reply]);

        // The edited copy replaces the old reply in the open thread, and the reply count stays at
        // one.
        timeline.ApplyDelta([reply with { Content = "new", EditedAt = T0 }]);

        Assert.Equal(["new"], timeline.ThreadReplies.Select(m => m.Content));
        Assert.Equal(1, timeline.Find(root.Id)!.Aggregations!.Thread!.ReplyCount);
    }

    [Fact]
    public void A_sent_thread_reply_and_its_echo_count_once()
    {
        var timeline = new ChatTimeline(Me);
        var root = Message(1, "root");
        timeline.Load([root]);
        timeline.OpenThread(root);
        var reply = Message(2, "mine", root.Id) with { SenderId = Me };

        timeline.AddThreadReply(root.Id, reply);
        // The same reply is added twice, as a send and its echo would be.
        timeline.AddThreadReply(root.Id, reply);

        Assert.Single(timeline.ThreadReplies);
        // The summary is built from the single reply: count one and the reply's time.
        Assert.Equal(new ThreadSummaryDto(1, reply.CreatedAt, true), timeline.Find(root.Id)!.Aggregations!.Thread);
    }

    [Fact]
    public async Task A_message_received_while_the_chat_loads_shows_once()
    {
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var chat = Guid.NewGuid();
        var message = Message(1, "привет") with { ConversationId = chat };
        context.Services.AddChatView(r => r.RequestUri!.AbsolutePath.EndsWith("/messages")
            ? RouteHandler.Json(new MessagePageDto([message], null, null)) : new HttpResponseMessage(HttpStatusCode.NotFound));
        await context.Services.GetRequiredService<IClientCache>().InitAsync(Me);
        // The cache read is held while the message arrives live; the cache then has it too, as
        // CacheUpdater stores every received message, and so has the history page.
        var cacheRead = context.JSInterop.Setup<string?>("localStorage.getItem", $"mc-cache:{Me:N}:messages:{chat:N}");
        var view = context.Render<ChatView>(p => p.Add(v => v.ConversationId, chat).Add(v => v.UserId, Me).Add(v => v.ApiBaseUrl, "http://api"));

        // The live message arrives while the cache read is still held.
        AlertAndMediaTests.Push(context, "MessageReceived", message);
        view.WaitForAssertion(() => Assert.Single(view.FindAll(".bubble-text")));
        // The cached copy of the same message is released after it is already shown.
        cacheRead.SetResult(JsonSerializer.Serialize(new[] { message }, JsonSerializerOptions.Web));

        // Waits until the view has written the cache, then checks that the message still appears
        // once.
        view.WaitForAssertion(() => Assert.Contains(context.JSInterop.Invocations, i => i.Identifier == "localStorage.setItem"));
        Assert.Single(view.FindAll(".bubble-text"));
    }

    [Fact]
    public async Task Muting_a_chat_until_a_time_is_written_to_its_account_data_and_read_back()
    {
        var conversation = Guid.NewGuid();
        string? body = null;
        var handler = new RouteHandler(request =>
        {
            // Captures the body written for the mute, so its fields can be checked below.
            body = request.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        });
        var sounds = new ConversationSoundSettingsService(
            new AccountDataClient(new HttpClient(handler) { BaseAddress = new Uri("http://api/") }));
        var until = DateTimeOffset.UtcNow.AddHours(8);

        await sounds.SetMutedUntilAsync(conversation, until);

        // The mute is written once, under the chat's app.notifications account data key.
        Assert.Equal([$"/conversations/{conversation}/account_data/app.notifications"], handler.Paths);
        Assert.Equal(until, JsonDocument.Parse(body!).RootElement.GetProperty("mutedUntil").GetDateTimeOffset());
        // The mute ends eight hours ahead, so the chat reads as temporarily muted now.
        Assert.True(sounds.Get(conversation).IsTemporarilyMuted(DateTimeOffset.UtcNow));
    }
}
