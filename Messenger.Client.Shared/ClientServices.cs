/*
 * Registers the messenger client's services for dependency injection, all scoped except
 * TimeProvider and ReadMarkerCache, which are singletons. It builds three HTTP paths: the default
 * scoped HttpClient for apiBase (agreement handler, then bearer handler, then transport), a bare
 * client used only by TokenRefresher, and a bearer-only client for the taxi API at taxiBase.
 * SyncClient and AccountDataClient are built by factories that call Attach with ChatClient and
 * SyncClient from the same scope, so resolving AccountDataClient also creates the other two.
 */
using System.Net.Http;
using Messenger.Client.Core;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Calls;
using Messenger.Client.Shared.Chat;
using Messenger.Client.Shared.Legal;
using Messenger.Client.Shared.Taxi;
using Messenger.Client.Shared.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Client.Shared;

public static class ClientServices
{
    /// <summary>
    /// transport is a factory called once per handler chain, because new HttpClient(handler)
    /// disposes its handler when the client is disposed, so two clients must not share one handler.
    /// </summary>
    public static IServiceCollection AddMessengerClient(this IServiceCollection services,
        Uri apiBase, Uri taxiBase, Func<HttpMessageHandler> transport)
    {
        services.AddScoped<JwtAuthStateProvider>();
        // Registering AuthenticationStateProvider through a factory gives callers the same scoped
        // JwtAuthStateProvider instance, so both types see one authentication state.
        services.AddScoped<AuthenticationStateProvider>(sp =>
            sp.GetRequiredService<JwtAuthStateProvider>());
        services.AddScoped<ChatClient>();
        services.AddScoped<SyncClient>(sp =>
        {
            // This HttpClient is the scoped client registered at the end, so sync requests go
            // through the agreement and bearer handlers.
            var s = new SyncClient(sp.GetRequiredService<HttpClient>());
            s.Attach(sp.GetRequiredService<ChatClient>());
            return s;
        });
        services.AddScoped<AccountDataClient>(sp =>
        {
            var a = new AccountDataClient(sp.GetRequiredService<HttpClient>(), null);
            a.Attach(sp.GetRequiredService<SyncClient>());
            return a;
        });
        services.AddScoped<CallClient>();
        // One system clock is shared by every scope.
        services.AddSingleton(TimeProvider.System);
        // The refresher has its own HttpClient without the bearer and agreement handlers, so the
        // token accessor can use it without a dependency cycle.
        services.AddScoped(sp => new TokenRefresher(
            new HttpClient(transport()) { BaseAddress = apiBase },
            sp.GetRequiredService<IAuthEndpointProvider>()));
        services.AddScoped<TaxiClient>(sp =>
        {
            // This is a fresh BearerMessageHandler rather than the scoped one, because the scoped
            // instance is already given its own InnerHandler below, and a delegating handler has
            // only one inner handler. Taxi requests skip the agreement handler.
            var http = new HttpClient(new BearerMessageHandler(sp.GetRequiredService<IAccessTokenAccessor>())
            { InnerHandler = transport() })
            { BaseAddress = taxiBase };
            return new TaxiClient(http);
        });
        services.AddScoped<TaxiRealtimeClient>();
        services.AddScoped<DriverShift>();
        services.AddScoped<PassengerRide>();
        services.AddScoped<TaxiCitySelection>();
        services.AddScoped<TaxiOrderChatApi>();
        services.AddScoped<TaxiChatScope>();
        services.AddScoped<RouteTransitionState>();
        services.AddScoped<CallLauncher>();
        services.AddScoped<RoomLauncher>();
        services.AddScoped<Messenger.Client.Shared.Calls.CallActivity>();
        services.AddScoped<LiveLocationShareService>();
        services.AddScoped<ISoundService, SoundService>();
        services.AddScoped<NotificationPermissionService>();
        services.AddScoped<ConversationSoundSettingsService>();
        services.AddScoped<IncomingMessageAttentionService>();
        services.AddScoped<UnreadCountService>();
        services.AddScoped<ConversationStore>();
        services.AddScoped<Messenger.Client.Shared.Chat.ConversationFilter>();
        services.AddScoped<IncomingMessageAlerts>();
        services.AddScoped<NotificationLifecycleService>();
        services.AddScoped<SessionTerminator>();
        services.AddScoped<UiPreferences>();
        // A singleton, so its cached data is shared by all scopes.
        services.AddSingleton<ReadMarkerCache>();
        services.AddScoped<CacheUpdater>();
        services.AddScoped<IAvatarService, AvatarService>();
        services.AddScoped<AgreementGateSignal>();
        services.AddScoped<AgreementRequiredHandler>();
        // Both handlers are scoped so the HttpClient factory below links exactly the instances the
        // rest of the scope resolves.
        services.AddScoped<BearerMessageHandler>();
        // Requests pass through the agreement handler, then the bearer handler, then transport;
        // responses return in reverse. The factory runs once per scope, so each InnerHandler is
        // set only once, before any request is sent.
        services.AddScoped(sp =>
        {
            var bearer = sp.GetRequiredService<BearerMessageHandler>();
            bearer.InnerHandler = transport();
            var gate = sp.GetRequiredService<AgreementRequiredHandler>();
            gate.InnerHandler = bearer;
            return new HttpClient(gate) { BaseAddress = apiBase };
        });

        // Returning the collection lets registrations be chained.
        return services;
    }
}
