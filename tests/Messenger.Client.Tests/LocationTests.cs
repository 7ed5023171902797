/*
 * Renders the chat view against a scripted HTTP answer to check how location messages draw, how
 * the full-screen viewer follows a synced edit, and how a live share streams and stops. The
 * constructor wires the chat view services with Answer as the HTTP handler and Here as a fixed
 * position source. xUnit runs InitializeAsync before each test to open the client cache for Me,
 * and each test then renders through Open. Answer records every request into _requests, which the
 * streaming test searches, and _synced must be set before a sync reaches Answer, because the sync
 * route dereferences it.
 */
using System.Net;
using Bunit;
using Messenger.Client.Core;
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Client.Tests;

/// <summary>Location messages in an open chat, with the services joined as the host joins them.</summary>
public class LocationTests : IAsyncLifetime
{
    /// <summary>
    /// Static, so Located, Here and Answer all see the same ids; Me as sender is what makes _mine
    /// the local user's own message.
    /// </summary>
    private static readonly Guid Me = Guid.NewGuid(), Chat = Guid.NewGuid();
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly BunitContext _context = new();
    private BunitServiceProvider Services => _context.Services;
    private readonly List<string> _requests = [];
    private readonly MessageDto _theirs = Located(Guid.NewGuid(), 1, new(1, 42.87, 74.61, 35, Now));
    /// <summary>
    /// Unlike _theirs, _mine gets a sixth argument fifteen minutes past Now; the tests expect
    /// exactly one of the two bubbles to show as live, and streaming targets _mine's id.
    /// </summary>
    private readonly MessageDto _mine = Located(Me, 2, new(1, 42.8746, 74.5698, 20, Now, Now.AddMinutes(15)));
    private MessageDto? _synced;

    public LocationTests()
    {
        // Loose mode lets the map and chat components make JS calls that no test set up, which get
        // default results instead of failing the render.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddChatView(Answer);
        // Replaces the position source so every live-share send carries the same sample, which the
        // streaming test matches in the request body.
        Services.AddScoped<IChatLocationService, Here>();
    }

    private static MessageDto Located(Guid sender, long seq, LocationMessageDto location) =>
        new(Guid.NewGuid(), Chat, sender, seq, "", Now, "Location", null, null, null, Location: location);

    private sealed class Here : IChatLocationService
    {
        public Task<ChatLocationSample?> GetCurrentAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<ChatLocationSample?>(new(42.88, 74.58, 15, Now));
    }

    private HttpResponseMessage Answer(HttpRequestMessage request)
    {
        // Each request is logged as "METHOD path body", and the tests match on that prefix and on
        // substrings of the body.
        var path = request.RequestUri!.PathAndQuery;
        lock (_requests) _requests.Add($"{request.Method} {path} {request.Content?.ReadAsStringAsync().Result}");
        // History returns both messages; the location PUT echoes _mine; stop returns _mine with
        // StoppedAt set; sync delivers _synced in a one-conversation batch; anything else is 404.
        return path switch
        {
            _ when path == $"/conversations/{Chat}/messages?limit=50" => RouteHandler.Json(new MessagePageDto([_theirs, _mine], null, null)),
            _ when path == $"/messages/{_mine.Id}/location" => RouteHandler.Json(_mine),
            _ when path == $"/messages/{_mine.Id}/location/stop" =>
                RouteHandler.Json(_mine with { Location = _mine.Location! with { StoppedAt = DateTimeOffset.UtcNow } }),
            "/sync?limit=100&timeout=0" => RouteHandler.Json(new SyncResponseDto("b1",
                [new(Chat, new(Chat, "Direct", "Бек", null, Now, 0, null), [_synced!], false, null, false)])),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
    }

    public Task InitializeAsync() => Services.GetRequiredService<IClientCache>().InitAsync(Me);

    public Task DisposeAsync() => _context.DisposeAsync().AsTask();

    private IRenderedComponent<ChatView> Open() => _context.Render<ChatView>(p => p
        .Add(v => v.ConversationId, Chat).Add(v => v.UserId, Me).Add(v => v.ApiBaseUrl, "http://api"));

    [Fact]
    public async Task A_location_shows_as_a_map_card_and_opens_full_screen_where_an_edit_moves_it()
    {
        var chat = Open();
        // Both location messages render as interactive maps, no text body appears because their
        // text is empty, and only _mine is marked live.
        chat.WaitForAssertion(() => Assert.Equal(2, chat.FindAll(".bubble .location-map.is-interactive").Count));
        Assert.Empty(chat.FindAll(".bubble-text"));
        Assert.Single(chat.FindAll(".bubble .location-map.is-live"));

        // The first card is _theirs, so the viewer title carries its coordinates; its tiles start
        // at zoom 15, and the "+" key moves them to zoom 16.
        await chat.FindAll(".map-open")[0].ClickAsync(new());
        Assert.Equal("Скопировать координаты: 42.87, 74.61", chat.Find(".location-viewer .viewer-action").GetAttribute("title"));
        Assert.Contains("/tiles/15/", chat.Find(".location-viewer .map-tile-layer img").GetAttribute("src"));
        await chat.Find(".location-viewer").KeyDownAsync(new KeyboardEventArgs { Key = "+" });
        Assert.Contains("/tiles/16/", chat.Find(".location-viewer .map-tile-layer img").GetAttribute("src"));

        // An edit that arrives only through sync moves _theirs, and the already open viewer picks
        // up the new coordinates without being reopened.
        _synced = _theirs with { Location = _theirs.Location! with { Latitude = 42.9, Longitude = 74.7 } };
        await Services.GetRequiredService<SyncClient>().SyncAsync();
        chat.WaitForAssertion(() => Assert.Equal("Скопировать координаты: 42.9, 74.7",
            chat.Find(".location-viewer .viewer-action").GetAttribute("title")));
    }

    [Fact]
    public void My_live_location_streams_my_position_until_I_stop_it()
    {
        var chat = Open();
        // No click is needed: opening the chat starts streaming for _mine, and the first PUT
        // carries Here's sample.
        chat.WaitForAssertion(() => Assert.Contains(_requests, r => r.StartsWith($"PUT /messages/{_mine.Id}/location ")
            && r.Contains("\"latitude\":42.88,\"longitude\":74.58,\"accuracyM\":15")));

        chat.Find(".bubble-location-stop").Click();

        // The stop answer's StoppedAt is what takes away both the stop button and the live marker.
        chat.WaitForAssertion(() => Assert.Empty(chat.FindAll(".bubble-location-stop")));
        Assert.Contains($"POST /messages/{_mine.Id}/location/stop ", _requests);
        Assert.Empty(chat.FindAll(".bubble .location-map.is-live"));
    }

    private sealed class Runtime : ILiveLocationRuntime
    {
        /// <summary>
        /// The list is locked because the share service may call the runtime from its own task.
        /// </summary>
        public List<string> Calls { get; } = [];
        public Task StartAsync() { lock (Calls) Calls.Add("start"); return Task.CompletedTask; }
        public Task StopAsync() { lock (Calls) Calls.Add("stop"); return Task.CompletedTask; }
    }

    [Fact]
    public async Task Disposing_the_service_mid_share_ends_the_share_and_stops_the_runtime()
    {
        // Running continuations asynchronously keeps the test from resuming on the handler's
        // thread before the handler has returned its OK.
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var runtime = new Runtime();
        var service = new LiveLocationShareService(new HttpClient(new RouteHandler(_ =>
        {
            sent.TrySetResult();
            return new HttpResponseMessage(HttpStatusCode.OK);
        })), new Here(), runtime);
        service.Start(Guid.NewGuid(), DateTimeOffset.UtcNow.AddMinutes(15), "http://api");
        // Waits for the first send and then a short while more, so that disposal lands in the
        // middle of a share rather than before it begins.
        await sent.Task;
        await Task.Delay(100);

        await service.DisposeAsync();

        // Only the last call is checked, so a start may come first, but disposal must leave the
        // runtime stopped.
        Assert.Equal("stop", runtime.Calls[^1]);
    }
}
