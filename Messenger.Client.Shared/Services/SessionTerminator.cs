/*
 * Signs the user out in a fixed order: push unregistration and server-side logout first, then a
 * best-effort stop of realtime clients and sign-out participants, then clearing of tokens and
 * local stores, and finally navigation to /login. Only the steps passed to BestEffortAsync ignore
 * their failures.
 */
using Messenger.Client.Core;
using Messenger.Client.Shared.Auth;
using Microsoft.AspNetCore.Components;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Signs the user out on this device: unregisters push, revokes the refresh
/// token, stops realtime connections and clears the local session state.
/// </summary>
public sealed class SessionTerminator(
    IPushNotificationRegistration pushNotifications,
    ITokenStore tokenStore,
    TokenRefresher tokenRefresher,
    IClientCache cache,
    ConversationStore conversations,
    AccountDataClient accountData,
    NotificationLifecycleService notificationLifecycle,
    JwtAuthStateProvider authProvider,
    NavigationManager navigation,
    ChatClient chat,
    CallClient calls,
    TaxiRealtimeClient taxi,
    CacheUpdater cacheUpdater,
    IEnumerable<ISignOutParticipant> participants)
{
    public async Task LogoutAsync()
    {
        // These first calls are unwrapped, so a failure here propagates before any token or local
        // state has been cleared.
        await pushNotifications.UnregisterAsync();
        var refreshToken = await tokenStore.GetRefreshTokenAsync();
        // A missing or blank refresh token uses the parameterless logout overload.
        if (string.IsNullOrWhiteSpace(refreshToken))
            await tokenRefresher.LogoutAsync();
        else
            await tokenRefresher.LogoutAsync(refreshToken);
        await BestEffortAsync(chat.StopAsync);
        await BestEffortAsync(calls.StopAsync);
        await BestEffortAsync(taxi.StopAsync);
        foreach (var participant in participants)
            await BestEffortAsync(participant.SignedOutAsync);
        await BestEffortAsync(cache.ClearAsync);
        // Stored tokens are cleared only after the realtime clients and participants have been
        // stopped.
        await tokenStore.ClearAsync();
        conversations.Clear();
        accountData.Reset();
        cacheUpdater.Reset();
        await notificationLifecycle.ClearSessionAsync();
        authProvider.NotifyChanged();
        // Replacing the history entry keeps the signed-in page from sitting behind /login in
        // history.
        navigation.NavigateTo("/login", new NavigationOptions
        {
            ReplaceHistoryEntry = true
        });
    }

    private static async Task BestEffortAsync(Func<Task> step)
    {
        try { await step(); }
        catch { }
    }
}
