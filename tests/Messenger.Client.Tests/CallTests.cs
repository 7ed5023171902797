/*
 * Tests the call host and the call client pieces against an in-process SignalR hub on a loopback
 * port. RecordingHub answers GetRingingCall from the shared Seen and appends each reject and offer
 * as a formatted string to Seen.Sent under a lock, because hub methods run on server threads while
 * the test reads. PushAsync sends client methods to every connection through IHubContext, standing
 * in for server pushes. RenderHostAsync starts the server first, because its address becomes the
 * API base the services connect to. Hub round trips are asynchronous, so assertions poll with
 * Eventually or WaitForAssertion.
 */
using Bunit;
using Messenger.Client.Core;
using Messenger.Client.Shared;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Calls;
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using static Messenger.Client.Tests.Poll;

namespace Messenger.Client.Tests;

/// <summary>Direct calls: the call host as the layout mounts it, against a real hub on a local port.</summary>
public class CallTests : IAsyncLifetime
{
    private static readonly Guid Aigul = Guid.NewGuid(), Chynara = Guid.NewGuid();

    /// <summary>What the host sent to the hub; Ringing is what GetRingingCall answers.</summary>
    public sealed class Seen
    {
        /// <summary>
        /// Set before rendering, so the host finds a ring that was missed while it was not
        /// connected.
        /// </summary>
        public RingingCallDto? Ringing;
        public readonly List<string> Sent = [];
    }

    public sealed class RecordingHub(Seen seen) : Hub
    {
        public RingingCallDto? GetRingingCall() => seen.Ringing;
        /// <summary>
        /// Recorded as "reject {to} {callId} {reason}"; the tests match these exact strings.
        /// </summary>
        public void RejectCall(Guid to, string? callId, string reason) => Add($"reject {to} {callId} {reason}");
        /// <summary>
        /// Recorded as "offer {to} {callId}", so the call id is the third space-separated token.
        /// </summary>
        public bool CallOffer(Guid to, string? callId, string sdp, bool video) => Add($"offer {to} {callId}");
        /// <summary>
        /// Returns true, so every offer is reported to the caller as delivered.
        /// </summary>
        private bool Add(string call) { lock (seen.Sent) seen.Sent.Add(call); return true; }
    }

    private readonly Seen _seen = new();
    private readonly BunitContext _context = new();
    private WebApplication? _app;

    private async Task<string> ServeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 takes a free port; the bound address is read from Urls after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        // Hub instances are created per invocation, so each one records into this one shared Seen.
        builder.Services.AddSingleton(_seen);
        _app = builder.Build();
        _app.MapHub<RecordingHub>("/hubs/call");
        await _app.StartAsync();
        return _app.Urls.First();
    }

    private async Task<IRenderedComponent<CallHost>> RenderHostAsync()
    {
        var api = await ServeAsync();
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        var services = _context.Services;
        services.AddMudServices();
        // A real handler, because the hub is a real server on a loopback port.
        services.AddMessengerClient(new Uri(api), new Uri(api), () => new HttpClientHandler());
        services.AddSingleton<IAuthEndpointProvider>(new AuthEndpointProvider("/auth"));
        services.AddScoped<IAccessTokenAccessor, NoToken>();
        services.AddScoped<ISystemNotificationService, SystemNotificationService>();
        services.AddSingleton<ICallCapability>(new CallCapability(true));
        services.AddScoped<ICallDeviceControls, UnsupportedCallDeviceControls>();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Api:BaseUrl"] = api }).Build());
        _context.AddAuthorization().SetAuthorized("me");
        return _context.Render<CallHost>();
    }

    private Task PushAsync(string method, params object?[] args) =>
        _app!.Services.GetRequiredService<IHubContext<RecordingHub>>().Clients.All.SendCoreAsync(method, args);

    /// <summary>
    /// Copies under the same lock the hub writes with.
    /// </summary>
    private List<string> Sent() { lock (_seen.Sent) return [.. _seen.Sent]; }

    [Fact]
    public async Task A_missed_ring_rings_on_connect_a_second_caller_hears_busy_and_an_answer_elsewhere_stops_it()
    {
        // A video ring with id c1 is waiting on the server before the host connects.
        _seen.Ringing = new RingingCallDto(Aigul, "Айгуль", "c1", "offer", true);
        var host = await RenderHostAsync();
        host.WaitForAssertion(() => Assert.Contains("Айгуль", host.Find(".call-incoming").TextContent));

        // A second incoming call during the ring is turned away with "busy".
        await PushAsync("IncomingCall", Chynara, "Чынара", "c2", "offer", false);
        await Eventually(() => Sent().Contains($"reject {Chynara} c2 busy"));

        // The ringing call handled on another connection removes the incoming call panel.
        await PushAsync("CallHandledElsewhere", "c1", "accepted", "another-connection", "браузер");
        host.WaitForAssertion(() => Assert.Empty(host.FindAll(".call-incoming")));

        // A fresh call c3 rings, and the decline button rejects it with "declined".
        await PushAsync("IncomingCall", Aigul, "Айгуль", "c3", "offer", false);
        host.WaitForAssertion(() => host.Find(".call-decline").Click());
        await Eventually(() => Sent().Contains($"reject {Aigul} c3 declined"));
    }

    [Fact]
    public async Task A_call_from_the_chat_offers_applies_the_answer_and_ends_when_declined()
    {
        var host = await RenderHostAsync();
        var launcher = _context.Services.GetRequiredService<CallLauncher>();
        var activity = _context.Services.GetRequiredService<CallActivity>();
        // Waits for the hub connection, so the offer reaches the hub and is not lost.
        await Eventually(() => _context.Services.GetRequiredService<CallClient>().IsConnected);

        await host.InvokeAsync(() => launcher.StartCallAsync(Aigul, "Айгуль", false));
        await Eventually(() => Sent().Any(s => s.StartsWith($"offer {Aigul}")));
        // The id the launcher generated, taken from "offer {to} {callId}".
        var callId = Sent()[0].Split(' ')[2];
        Assert.Equal("Видеовызов…", host.Find(".call-screen .call-status").TextContent);

        // An answer from a user other than the callee carries the same id and is ignored, so only
        // "answer" reaches setAnswer.
        await PushAsync("CallAnswered", Chynara, callId, "stray");
        await PushAsync("CallAnswered", Aigul, callId, "answer");
        host.WaitForAssertion(() => Assert.Equal("Соединение…", host.Find(".call-screen .call-status").TextContent));
        Assert.Equal(["answer"], _context.JSInterop.Invocations["tgCall.setAnswer"].Select(i => i.Arguments[0]));

        // A rejection hides the call screen and clears the current call.
        await PushAsync("CallRejected", Aigul, callId, "declined");
        host.WaitForAssertion(() => Assert.Contains("call-hidden", host.Find(".call-screen").ClassName));
        Assert.Null(activity.Current);
    }

    [Fact]
    public async Task The_missed_ring_check_is_tried_again_when_it_fails_on_a_connected_hub()
    {
        var api = await ServeAsync();
        await using var calls = new CallClient(new NoToken());
        var attempts = 0;

        // The missed-ring check throws on its first attempt and succeeds on the second; the count
        // of two shows one retry and no more.
        await new CallSignaling(calls).ConnectAsync(api + "/hubs/call",
            () => ++attempts == 1 ? throw new HubException("lost") : Task.CompletedTask, CancellationToken.None);

        Assert.Equal(2, attempts);
    }

    [Fact]
    public void A_ring_notification_names_the_caller_and_the_kind_of_call()
    {
        var ring = IncomingCallNotification.CreatePresentation("Айгуль", "c1", video: true);
        Assert.Equal(("Айгуль", "Входящий видеозвонок", "c1"), (ring.Title, ring.Body, ring.CallId));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// The bUnit context and its hub clients are disposed before the server they connect to.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _context.DisposeAsync();
        if (_app is not null) await _app.DisposeAsync();
    }
}
