/*
 * Renders ConversationList and NewChatDialog with the client services registered as the app
 * registers them, with HTTP answered by the Answer route table behind Gate. Gate holds the chat
 * list request until the test opens it, so rows saved in the cache can be seen before the
 * server's. xUnit creates a new instance per test, so each test gets its own context, and
 * InitializeAsync opens the client cache for a fresh user id. The avatar test uses its own handler
 * and HttpClient.
 */
using System.Net;
using Bunit;
using Messenger.Client.Core;
using Messenger.Client.Shared;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Pages;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace Messenger.Client.Tests;

/// <summary>The chat list and the new chat dialog, with the services joined as the host joins them.</summary>
public class ChatScreenTests : IAsyncLifetime
{
    private static readonly Uri Api = new("http://api/");
    private readonly BunitContext _context = new();
    private BunitServiceProvider Services => _context.Services;
    private readonly Gate _server;
    private readonly ConversationSummaryDto _cached = new(Guid.NewGuid(), "Direct", "Из кэша", "старое", DateTimeOffset.UnixEpoch, 0, null);
    private readonly ConversationSummaryDto _served = new(Guid.NewGuid(), "Direct", "С сервера", "привет", DateTimeOffset.UnixEpoch, 0, null);
    private readonly UserDto _found = new(Guid.NewGuid(), "bek", "Бек", Phone: "+996555123456");

    public ChatScreenTests()
    {
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _server = new Gate(new RouteHandler(Answer));
        Services.AddMudServices();
        Services.AddMessengerClient(Api, Api, () => _server);
        Services.AddSingleton<IAuthEndpointProvider>(new AuthEndpointProvider("/auth"));
        Services.AddScoped<IAccessTokenAccessor, BrowserTokenStore>();
        Services.AddScoped<ISystemNotificationService, SystemNotificationService>();
        Services.AddScoped<IAppBadgeService, BrowserAppBadgeService>();
        Services.AddSingleton<IClientCache, BrowserClientCache>();
    }

    /// <summary>
    /// Matches the exact path and query, so any other query string falls through to 404.
    /// </summary>
    private HttpResponseMessage Answer(HttpRequestMessage request) => request.RequestUri!.PathAndQuery switch
    {
        "/conversations" => RouteHandler.Json(new[] { _served }),
        "/sync?limit=100&timeout=0" => RouteHandler.Json(new SyncResponseDto("b1",
            [new(_served.Id, _served with { LastMessage = "новое", LastMessageAt = DateTimeOffset.UnixEpoch.AddDays(1) }, [], false, null, false)])),
        "/users" => RouteHandler.Json(Array.Empty<UserDto>()),
        "/users?query=%2B996555123456" => RouteHandler.Json(new[] { _found }),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound)
    };

    /// <summary>Holds the chat list request until opened.</summary>
    private sealed class Gate(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Continuations run asynchronously, so SetResult does not resume the held request on the
        /// test's own thread.
        /// </summary>
        public TaskCompletionSource Open { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the chat list request waits; sync, user and avatar requests pass straight
            // through.
            if (request.RequestUri!.AbsolutePath == "/conversations") await Open.Task;
            return await base.SendAsync(request, ct);
        }
    }

    public Task InitializeAsync() => Services.GetRequiredService<IClientCache>().InitAsync(Guid.NewGuid());

    public Task DisposeAsync() => _context.DisposeAsync().AsTask();

    [Fact]
    public async Task The_list_shows_saved_rows_then_the_servers_and_follows_sync()
    {
        // Saved before rendering, so the first render shows the cached row while the server
        // request is held.
        await Services.GetRequiredService<IClientCache>().SaveConversationsAsync([_cached]);
        var list = _context.Render<ConversationList>();
        string[] Names() => list.FindAll(".conv-name").Select(n => n.TextContent).ToArray();
        Assert.Equal(["Из кэша"], Names());

        _server.Open.SetResult();
        list.WaitForAssertion(() => Assert.Equal(["С сервера"], Names()));
        // The list saves the server's rows after showing them; a sync before that save would be overwritten.
        await Poll.Eventually(() => Services.GetRequiredService<IClientCache>().GetConversationsAsync().Result[0].Title == "С сервера");

        // Started before the sync, so the sync's changes are written to the cache as well as to
        // the list.
        Services.GetRequiredService<CacheUpdater>().Start();
        await Services.GetRequiredService<SyncClient>().SyncAsync();
        list.WaitForAssertion(() => Assert.Equal("новое", list.Find(".conv-preview").TextContent));
        Assert.Equal("новое", (await Services.GetRequiredService<IClientCache>().GetConversationsAsync())[0].LastMessage);
    }

    [Fact]
    public async Task Typing_finds_a_contact_without_a_local_name_and_keeps_a_user_found_by_another_form_of_the_number()
    {
        var anna = new UserDto(Guid.NewGuid(), "anna", "Анна");
        // A contact with no local name (null), so the name search must match on the user's own
        // display name.
        await Services.GetRequiredService<IClientCache>().SaveContactDirectoryAsync(new([new(anna, null)], DateTimeOffset.UtcNow));
        var dialogs = _context.Render<MudDialogProvider>();
        await dialogs.InvokeAsync(() => Services.GetRequiredService<IDialogService>().ShowAsync<NewChatDialog>());
        string[] Names() => dialogs.FindAll(".user-row .name").Select(n => n.TextContent).ToArray();

        dialogs.WaitForAssertion(() => dialogs.Find(".people-search input").Input("Ан"));
        dialogs.WaitForAssertion(() => Assert.Equal(["Анна"], Names()));

        // The number is typed in a local form; the route table answers only the international
        // form, so finding the user shows the dialog sent that form.
        dialogs.Find(".people-search input").Input("0555 123 456");
        dialogs.WaitForAssertion(() => Assert.Equal(["Бек"], Names()));
    }

    [Fact]
    public async Task Only_a_missing_avatar_is_remembered_and_a_failed_fetch_is_asked_again()
    {
        Guid missing = Guid.NewGuid(), failing = Guid.NewGuid();
        // The missing user gets 404 and the failing one gets 500.
        var handler = new RouteHandler(r => new HttpResponseMessage(r.RequestUri!.AbsolutePath.Contains(missing.ToString())
            ? HttpStatusCode.NotFound : HttpStatusCode.InternalServerError));
        var avatars = new AvatarService(new HttpClient(handler) { BaseAddress = Api });

        // Each user is asked for twice, and every answer is null.
        foreach (var id in new[] { missing, failing, missing, failing }) Assert.Null(await avatars.GetAvatarUrlAsync(id));

        // The 404 is remembered and not asked for again; the 500 is asked for both times.
        Assert.Equal([$"/users/{missing}/avatar", $"/users/{failing}/avatar", $"/users/{failing}/avatar"], handler.Paths);
    }
}
