using System.Text.Json;
using Messenger.Client.Core;
using Messenger.Client.Shared.Calls;
using Messenger.Client.Shared.Chat;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;

namespace Messenger.Client.Tests;

public class AlertAndMediaTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private static JsonElement Data(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Temporary_mute_lets_only_mentions_sound_and_inherit_follows_the_global_mode()
    {
        var muted = Data($$"""{"mode":"all","mutedUntil":"{{Now.AddHours(1):O}}"}""");
        Assert.False(NotificationSoundPolicy.ShouldPlay(default, muted, isMention: false, Now));
        Assert.True(NotificationSoundPolicy.ShouldPlay(default, muted, isMention: true, Now));

        var global = Data("""{"mode":"mentions"}""");
        Assert.False(NotificationSoundPolicy.ShouldPlay(global, Data("""{"mode":null}"""), isMention: false, Now));
        Assert.True(NotificationSoundPolicy.ShouldPlay(default, default, isMention: false, Now));
    }

    [Fact]
    public void A_burst_of_messages_gives_one_sound_per_window()
    {
        var suppression = new MessageSoundSuppression(TimeSpan.FromSeconds(1.5));
        Assert.True(suppression.TryAcquire(Now));
        Assert.False(suppression.TryAcquire(Now.AddSeconds(1)));
        Assert.True(suppression.TryAcquire(Now.AddSeconds(1.5)));
    }

    [Fact]
    public void Startup_link_answers_only_with_a_known_action_and_a_call_id()
    {
        Assert.Equal((CallNotificationAction.Accept, "c1"),
            PendingCallAction.FromStartupUri(new Uri("http://app/?call-action=accept&call-id=c1")));
        Assert.Null(PendingCallAction.FromStartupUri(new Uri("http://app/?call-action=answer&call-id=c1")));
    }

    [Fact]
    public async Task Media_urls_share_one_ticket_until_it_is_forgotten()
    {
        var id = Guid.NewGuid();
        var handler = new RouteHandler(_ => RouteHandler.Json(new MediaTicketsResponse(
            [new MediaTicketEntryDto(id, "t", $"/media/{id:N}?t=t", DateTimeOffset.UtcNow.AddMinutes(10))])));
        var tickets = new MediaTicketCache(new HttpClient(handler) { BaseAddress = new Uri("http://api/") });

        Assert.Equal($"http://api/media/{id:N}?t=t", await tickets.OriginalAsync(id));
        Assert.Equal($"http://api/media/{id:N}?t=t&size=800&mode=scale", await tickets.ThumbnailAsync(id, 800, "scale"));
        Assert.Single(handler.Paths);

        tickets.Forget(id);
        await tickets.OriginalAsync(id);
        Assert.Equal(2, handler.Paths.Count);
    }
}
