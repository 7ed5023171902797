/*
 * Renders the group call room view over the full client service registration. HTTP goes to one
 * handler that grants or refuses call access depending on the _access field, and JS interop is
 * loose with tgRoom.connect succeeding. CallAsync starts a call through CallLauncher on the
 * renderer's dispatcher, and the tests then drive room events by calling the view's Joined, Media
 * and Left directly. The last two tests check RoomRoster ordering and RoomGrid.Spotlight without
 * rendering.
 */
using System.Net;
using Bunit;
using Messenger.Client.Core;
using Messenger.Client.Shared;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Calls;
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

namespace Messenger.Client.Tests;

/// <summary>The group call room view over a faked tgRoom, with the services joined as the host joins them.</summary>
public class RoomTests : IAsyncDisposable
{
    private static readonly Uri Api = new("http://api/");
    private readonly BunitContext _context = new();
    private readonly Guid _room = Guid.NewGuid();
    private readonly RouteHandler _server;
    /// <summary>
    /// Read on every request, so setting it before CallAsync decides whether access is granted.
    /// </summary>
    private HttpStatusCode _access = HttpStatusCode.OK;

    public RoomTests()
    {
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.JSInterop.Setup<bool>("tgRoom.connect", _ => true).SetResult(true);
        // Any request gets the same access answer, one of whose fields is Me, unless _access holds
        // another status.
        _server = new RouteHandler(_ => _access == HttpStatusCode.OK
            ? RouteHandler.Json(new CallAccessDto("ws://api/stand-in/room", "t", _room.ToString("N"), Me, 12))
            : new HttpResponseMessage(_access));
        _context.Services.AddMudServices();
        // The handler factory routes all client HTTP to _server, whose Paths the tests inspect.
        _context.Services.AddMessengerClient(Api, Api, () => _server);
        _context.Services.AddSingleton<IAuthEndpointProvider>(new AuthEndpointProvider("/auth"));
        _context.Services.AddScoped<IAccessTokenAccessor, BrowserTokenStore>();
    }

    /// <summary>
    /// Participant ids are a GUID plus a dot suffix.
    /// </summary>
    private static readonly string Me = $"{Guid.NewGuid():N}.a1";
    private static readonly string Bakyt = $"{Guid.NewGuid():N}.b2";
    private static readonly string Chynara = $"{Guid.NewGuid():N}.c3";

    /// <summary>
    /// StartCallAsync runs on the renderer's dispatcher so the view can update during the call
    /// start.
    /// </summary>
    private Task CallAsync(IRenderedComponent<RoomView> view) =>
        view.InvokeAsync(() => _context.Services.GetRequiredService<CallLauncher>().StartCallAsync(_room, "Команда", group: true));

    public ValueTask DisposeAsync() => _context.DisposeAsync();

    [Fact]
    public async Task A_group_call_joins_the_room_shows_everyone_spotlights_a_screen_and_leaves()
    {
        var view = _context.Render<RoomView>();
        await CallAsync(view);
        var room = view.Instance;
        await view.InvokeAsync(() =>
        {
            room.Joined(Me, "Я");
            room.Media(Me, mic: true, camera: true, screen: false);
            room.Joined(Bakyt, "Бакыт");
            room.Joined(Chynara, "Чынара");
            room.Media(Chynara, mic: true, camera: false, screen: true);
        });

        // The screen sharer comes first, the other participant next, and the local user last.
        Assert.Equal(["Чынара", "Бакыт", "Я"], view.FindAll(".room-grid .room-name span").Select(s => s.TextContent));
        // Only the local camera has a local video element.
        Assert.Single(view.FindAll("video[data-local=camera]"));
        Assert.Equal("Чынара", view.Find(".room-spotlight .room-name span").TextContent);
        // The screen share is subscribed at high quality.
        Assert.Contains(_context.JSInterop.VerifyInvoke("tgRoom.subscribe", 1).Select(i => i.Arguments),
            a => a.SequenceEqual([Chynara, "Screen", "High"]));

        await view.InvokeAsync(() => room.Left(Bakyt));
        // Starting the same call again while in it keeps the roster and does not request access a
        // second time, so only one /call path is seen.
        await CallAsync(view);
        Assert.Equal(["Чынара", "Я"], view.FindAll(".room-grid .room-name span").Select(s => s.TextContent));
        Assert.Single(_server.Paths, p => p.EndsWith("/call"));

        // Leaving removes the view, tells tgRoom to leave and frees the call activity for the next
        // call.
        await view.Find(".room-leave").ClickAsync(new());
        Assert.Empty(view.FindAll(".room-view"));
        _context.JSInterop.VerifyInvoke("tgRoom.leave");
        Assert.Null(_context.Services.GetRequiredService<CallActivity>().Current);
    }

    [Fact]
    public async Task A_refused_access_request_frees_the_call_activity()
    {
        // A 409 on the access request must tear everything down before any connect is attempted.
        _access = HttpStatusCode.Conflict;
        var view = _context.Render<RoomView>();
        await CallAsync(view);

        Assert.Empty(view.FindAll(".room-view"));
        Assert.Null(_context.Services.GetRequiredService<CallActivity>().Current);
        _context.JSInterop.VerifyNotInvoke("tgRoom.connect");
    }

    [Fact]
    public void The_user_is_ordered_after_the_others_who_have_not_spoken()
    {
        var roster = new RoomRoster();
        roster.Join(Me, "Я", isSelf: true);
        roster.Join(Bakyt, "Бакыт");
        roster.Join(Chynara, "Чынара");

        // With nobody speaking, the others keep their join order and the local user goes last.
        Assert.Equal(["Бакыт", "Чынара", "Я"], roster.Ordered.Select(p => p.Name));
    }

    [Fact]
    public void The_users_own_screen_leaves_the_spotlight_to_who_spoke()
    {
        var roster = new RoomRoster();
        roster.Join(Me, "Я", isSelf: true);
        roster.Join(Bakyt, "Бакыт");
        // The user's own screen share does not win the spotlight; the participant marked as
        // speaking does.
        roster.SetMedia(Me, isSharingScreen: true);
        roster.SetSpeaking([Bakyt]);

        Assert.Equal("Бакыт", RoomGrid.Spotlight(roster.Ordered)?.Name);
    }
}
