/*
 * Tests notification sound rules, the per-burst sound window, call links read at startup, media
 * ticket caching, and message alerts raised through the app's real client services. The pure rules
 * are called directly with fixed instants. SignedIn builds a bUnit context with the messenger
 * services registered and the browser scripts faked. Push then invokes ChatClient's private event
 * delegate by reflection, so a test can act as a hub push without a server. Alerts are handled
 * asynchronously, so the tests that count script invocations poll until the expected count
 * appears.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using Bunit;
using Messenger.Client.Core;
using Messenger.Client.Shared;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Calls;
using Messenger.Client.Shared.Chat;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Client.Tests;

public class AlertAndMediaTests
{
    /// <summary>
    /// A fixed instant keeps every mute and window check independent of the wall clock; only
    /// offsets from it matter.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Gives the JsonElement form that NotificationSoundPolicy reads both global and per-chat
    /// settings from.
    /// </summary>
    private static JsonElement Data(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Temporary_mute_lets_only_mentions_sound_and_inherit_follows_the_global_mode()
    {
        // The $$ raw string keeps single braces as JSON and uses double braces for holes, here the
        // mute end one hour after Now in round-trip "O" format.
        var muted = Data($$"""{"mode":"all","mutedUntil":"{{Now.AddHours(1):O}}"}""");
        // A default JsonElement stands for absent global settings; while the chat mute is in
        // force, a plain message stays silent and a mention still plays.
        Assert.False(NotificationSoundPolicy.ShouldPlay(default, muted, isMention: false, Now));
        Assert.True(NotificationSoundPolicy.ShouldPlay(default, muted, isMention: true, Now));

        var global = Data("""{"mode":"mentions"}""");
        // A chat mode of null defers to the global "mentions" mode, so a non-mention stays silent.
        Assert.False(NotificationSoundPolicy.ShouldPlay(global, Data("""{"mode":null}"""), isMention: false, Now));
        // With neither settings present, a plain message plays.
        Assert.True(NotificationSoundPolicy.ShouldPlay(default, default, isMention: false, Now));
    }

    [Fact]
    public void A_burst_of_messages_gives_one_sound_per_window()
    {
        // Window of 1.5 s: the first call at 0 s acquires, the call at 1 s falls inside the window
        // and is refused, and the call at exactly 1.5 s acquires, so the window's end counts as
        // elapsed.
        var suppression = new MessageSoundSuppression(TimeSpan.FromSeconds(1.5));
        Assert.True(suppression.TryAcquire(Now));
        Assert.False(suppression.TryAcquire(Now.AddSeconds(1)));
        Assert.True(suppression.TryAcquire(Now.AddSeconds(1.5)));
    }

    [Fact]
    public void Startup_link_answers_only_with_a_known_action_and_a_call_id()
    {
        // A known action with a call id yields the action and id; an unrecognised action name
        // yields null even with a call id.
        Assert.Equal((CallNotificationAction.Accept, "c1"),
            PendingCallAction.FromStartupUri(new Uri("http://app/?call-action=accept&call-id=c1")));
        Assert.Null(PendingCallAction.FromStartupUri(new Uri("http://app/?call-action=answer&call-id=c1")));
    }

    [Fact]
    public async Task Media_urls_share_one_ticket_until_it_is_forgotten()
    {
        var id = Guid.NewGuid();
        // Every request gets the same single ticket whose URL is relative; the handler's Paths
        // records each request made.
        var handler = new RouteHandler(_ => RouteHandler.Json(new MediaTicketsResponse(
            [new MediaTicketEntryDto(id, "t", $"/media/{id:N}?t=t", DateTimeOffset.UtcNow.AddMinutes(10))])));
        var tickets = new MediaTicketCache(new HttpClient(handler) { BaseAddress = new Uri("http://api/") });

        // The relative ticket URL is resolved against the HttpClient's base address.
        Assert.Equal($"http://api/media/{id:N}?t=t", await tickets.OriginalAsync(id));
        // The thumbnail URL appends size and mode to the ticket's existing query with "&".
        Assert.Equal($"http://api/media/{id:N}?t=t&size=800&mode=scale", await tickets.ThumbnailAsync(id, 800, "scale"));
        // Both URLs came from one ticket request.
        Assert.Single(handler.Paths);

        // Forget drops the cached ticket, so the next lookup requests a new one and the count
        // reaches two.
        tickets.Forget(id);
        await tickets.OriginalAsync(id);
        Assert.Equal(2, handler.Paths.Count);
    }

    /// <summary>
    /// Subject of the faked access token; messages sent with this id count as the user's own.
    /// </summary>
    private static readonly Guid Me = Guid.NewGuid();

    /// <summary>The app's services as the host joins them, signed in as Me; the scripts are faked.</summary>
    private static BunitContext SignedIn()
    {
        var context = new BunitContext();
        // Loose mode returns defaults for any script call not set up below, instead of failing the
        // render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The stored token is a JWT whose sub is Me and which expires an hour from now.
        context.JSInterop.Setup<string?>("localStorage.getItem", "tg-access-token")
            .SetResult(Tokens.Jwt(new { sub = Me, exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() }));
        context.JSInterop.Setup<string>("tgNotifications.permission").SetResult("granted");
        context.JSInterop.Setup<bool>("tgSound.isPageVisible").SetResult(true);
        // The match-any predicate makes every notification call succeed, whatever its arguments.
        context.JSInterop.Setup<bool>("tgNotifications.show", _ => true).SetResult(true);
        var api = new Uri("http://api/");
        var services = context.Services;
        // Every HTTP request the services make gets 404, so nothing leaves the process.
        services.AddMessengerClient(api, api, () => new RouteHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        services.AddSingleton<IAuthEndpointProvider>(new AuthEndpointProvider("/auth"));
        // One BrowserTokenStore per scope backs both token interfaces, so the token read is
        // shared.
        services.AddScoped<BrowserTokenStore>();
        services.AddScoped<ITokenStore>(sp => sp.GetRequiredService<BrowserTokenStore>());
        services.AddScoped<IAccessTokenAccessor>(sp => sp.GetRequiredService<BrowserTokenStore>());
        services.AddScoped<ISystemNotificationService, SystemNotificationService>();
        services.AddScoped<IAppBadgeService, BrowserAppBadgeService>();
        services.AddScoped<IPushNotificationRegistration, UnsupportedPushNotificationRegistration>();
        services.AddSingleton<IClientCache, BrowserClientCache>();
        return context;
    }

    /// <summary>Raises a ChatClient event as its hub connection does on a push.</summary>
    internal static void Push<T>(BunitContext context, string name, T arg) =>
        ((Action<T>?)typeof(ChatClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(context.Services.GetRequiredService<ChatClient>()))?.Invoke(arg);

    /// <summary>
    /// Sequence 1, current time and type Text; the sender argument decides whether the message is
    /// the user's own.
    /// </summary>
    private static MessageDto Text(Guid conversation, Guid sender) =>
        new(Guid.NewGuid(), conversation, sender, 1, "привет", DateTimeOffset.UtcNow, "Text", null, null, null);

    [Fact]
    public async Task Another_users_message_notifies_while_an_own_one_or_one_in_the_open_chat_does_not()
    {
        await using var context = SignedIn();
        // Alerts subscribe to ChatClient's events here, so this must run before any push.
        context.Services.GetRequiredService<IncomingMessageAlerts>().Start();
        Guid first = Guid.NewGuid(), open = Guid.NewGuid(), last = Guid.NewGuid(), other = Guid.NewGuid();
        // Navigating to this chat's path marks it as the open chat.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo($"/c/{open}");
        // The fourth argument of each show call is the chat path a notification opens.
        var shown = () => context.JSInterop.Invocations["tgNotifications.show"].Select(c => (string)c.Arguments[3]!).ToList();

        // The first alert is awaited before the others are pushed, so the final count of two can
        // only come from the later pushes.
        Push(context, "MessageReceived", Text(first, other));
        await Poll.Eventually(() => shown().Count == 1);
        Push(context, "MessageReceived", Text(first, Me));
        Push(context, "MessageReceived", Text(open, other));
        Push(context, "MessageReceived", Text(last, other));
        await Poll.Eventually(() => shown().Count == 2);

        // The own message and the one in the open chat raised nothing; the two alerts keep push
        // order.
        Assert.Equal([$"/c/{first}", $"/c/{last}"], shown());
    }

    [Fact]
    public async Task A_chat_read_at_load_that_turns_unread_live_closes_its_notification_when_read_again()
    {
        await using var context = SignedIn();
        var lifecycle = context.Services.GetRequiredService<NotificationLifecycleService>();
        lifecycle.Start();
        // The row starts with zero unread, so the chat is read at load.
        var row = new ConversationSummaryDto(Guid.NewGuid(), "Direct", "Бек", "привет", DateTimeOffset.UtcNow, 0, null);

        // Reconcile seeds the service with the row as read.
        lifecycle.Reconcile([row]);
        // A live change turns the same chat unread.
        Push(context, "ConversationChanged", row with { Unread = 1 });
        Push(context, "FullyReadChanged", new FullyReadMarkerDto(row.Id, 2));

        // Two close calls for the chat's notification are expected across this sequence.
        Assert.Equal(2, context.JSInterop.Invocations["tgNotifications.closeConversation"].Count);
    }
}
