/*
 * Runs a taxi ride end to end against the app hosted in memory by WebApplicationFactory, then
 * checks two pieces of the ride chat UI. The driver and the passenger each get their own client
 * service scope, signed in through a real registration. SignInAsync has to come before any client
 * call, because the Bearer accessor it registers carries the token the server issued. The ride
 * test moves one order through offer, acceptance, arrival, trip and completion from both sides,
 * and the last two tests check TaxiChat's Close navigation and TaxiChatScope's visibility when
 * panels overlap.
 */
using System.Net.Http.Json;
using Bunit;
using Bunit.TestDoubles;
using Messenger.Client.Core;
using Messenger.Client.Shared;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Pages;
using Messenger.Client.Shared.Services;
using Messenger.Client.Shared.Taxi;
using Messenger.Contracts;
using Messenger.Taxi.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Client.Tests;

/// <summary>A ride through the stand-in's taxi service, and the ride chat's Close.</summary>
public class TaxiTests
{
    /// <summary>
    /// Hands the same token to every request made by the client services.
    /// </summary>
    private sealed class Bearer(string token) : IAccessTokenAccessor
    {
        public Task<string?> GetAccessTokenAsync() => Task.FromResult<string?>(token);
    }

    /// <summary>
    /// Signs a new user in through the stand-in's dev-code login and gives the client services as
    /// the web host registers them, pointed at the stand-in.
    /// </summary>
    private static async Task<IServiceProvider> SignInAsync(WebApplicationFactory<Program> standIn, string phone, string name)
    {
        var http = standIn.CreateClient();
        (await http.PostAsJsonAsync("/auth/send-code", new SendCodeRequest(phone))).EnsureSuccessStatusCode();
        var reply = await http.PostAsJsonAsync("/auth/register", new RegisterRequest(phone, "00000", name, "1.1"));
        // The access token must be present, or the null-forgiving read lets a null reach Bearer.
        var token = (await reply.Content.ReadFromJsonAsync<AuthTokenResponse>())!.AccessToken!;
        var services = new ServiceCollection();
        var server = standIn.Server;
        // HTTP goes through the test server's own handler, so requests reach the hosted app in
        // memory.
        services.AddMessengerClient(server.BaseAddress, server.BaseAddress, () => server.CreateHandler());
        services.AddSingleton<IAuthEndpointProvider>(new AuthEndpointProvider("/auth"));
        services.AddSingleton<IAccessTokenAccessor>(new Bearer(token));
        services.AddScoped<IDriverShiftRuntime, UnsupportedDriverShiftRuntime>();
        // A scope is created so that scoped client services can be resolved from the returned
        // provider.
        return services.BuildServiceProvider().CreateScope().ServiceProvider;
    }

    [Fact]
    public async Task A_ride_is_offered_to_the_driver_on_the_line_driven_to_its_end_and_rated()
    {
        await using var standIn = new WebApplicationFactory<Program>();
        var driverApp = await SignInAsync(standIn, "+996700000001", "Азамат");
        var passengerApp = await SignInAsync(standIn, "+996700000002", "Айгуль");
        // The driver works the first queue the city selection returns.
        var queueId = (await driverApp.GetRequiredService<TaxiCitySelection>().LoadAsync())[0].Id;
        await driverApp.GetRequiredService<TaxiClient>().ApplyDriverAsync(new(queueId, "AA123", "Toyota", "Camry", "белый", "01KG123ABC"));
        var shift = driverApp.GetRequiredService<DriverShift>();
        var ride = passengerApp.GetRequiredService<PassengerRide>();

        await shift.JoinAsync(queueId);
        // The shift's error text becomes the failure message if joining does not put the driver on
        // line.
        Assert.True(shift.OnLine, shift.Error);
        await ride.OrderAsync(queueId, "Киевская 1", "", "");
        Assert.Equal(TaxiOrderState.Offered, ride.Order?.State);
        var orderId = ride.Order!.Id;
        // The driver sees the offer only after refreshing the queue.
        await shift.RefreshAsync(queueId);
        Assert.Equal(orderId, shift.Countdown.Offer?.OrderId);

        await shift.AcceptAsync();
        Assert.Equal(TaxiOrderState.Accepted, shift.Order?.State);
        // Both sides open the ride chat, and they must land in the same conversation.
        var chats = await Task.WhenAll(new[] { passengerApp, driverApp }.Select(app => app.GetRequiredService<TaxiOrderChatApi>().SessionAsync(orderId)));
        Assert.Equal(chats[0]!.ConversationId, chats[1]!.ConversationId);
        // Each side sees the other's display name.
        Assert.Equal(("Азамат", "Айгуль"), (chats[0]!.OtherDisplayName, chats[1]!.OtherDisplayName));
        Assert.True(chats[0]!.CanSend);
        // Each step is checked for the order state it must reach before the next one runs.
        foreach (var (step, state) in new (Func<Task>, string)[]
                 {
                     (() => shift.MarkArrivingAsync(), TaxiOrderState.Arriving), (() => shift.MarkArrivedAsync(), TaxiOrderState.Waiting),
                     (() => shift.StartRideAsync(), TaxiOrderState.InProgress),
                 })
        {
            await step();
            Assert.Equal(state, shift.Order?.State);
        }
        // Completing with a fare clears the driver's order.
        await shift.CompleteAsync(queueId, 350m);
        Assert.Null(shift.Order);
        Assert.True(shift.OnLine, "complete puts the driver back on the line");

        await ride.RefreshAsync();
        Assert.Equal(TaxiOrderState.Completed, ride.Order?.State);
        await ride.RateAsync(5, "Спасибо");
        Assert.Null(ride.Error);
        Assert.Equal(5, (await passengerApp.GetRequiredService<TaxiClient>().OrderAsync(orderId))?.RatingScore);
        // Once the ride is completed and rated, the chat no longer allows sending.
        Assert.False((await passengerApp.GetRequiredService<TaxiOrderChatApi>().SessionAsync(orderId))!.CanSend);
    }

    [Theory]
    [InlineData(true, "http://localhost/")]
    [InlineData(false, "http://localhost/taxi")]
    public async Task Close_goes_back_through_history_else_to_the_taxi_screen(bool canGoBack, string expected)
    {
        await using var context = new BunitContext();
        // Stubs keep the child components and their dependencies out, and let the test raise the
        // chat's Closed callback itself.
        context.ComponentFactories.AddStub<TaxiChatNotifications>();
        context.ComponentFactories.AddStub<TaxiOrderChat>();
        context.Services.AddScoped<RouteTransitionState>();
        // The JS answer decides whether Close goes back through history.
        context.JSInterop.Setup<bool>("messengerCanGoBack").SetResult(canGoBack);
        var back = context.JSInterop.SetupVoid("history.back").SetVoidResult();
        var page = context.Render<TaxiChat>(p => p.Add(x => x.OrderId, Guid.NewGuid()));

        await page.InvokeAsync(() => page.FindComponent<Stub<TaxiOrderChat>>().Instance.Parameters.Get(x => x.Closed).InvokeAsync());

        // With history the URI stays at the root and history.back runs once; without history the
        // page navigates to /taxi.
        Assert.Equal(expected, context.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Equal(canGoBack ? 1 : 0, back.Invocations.Count);
    }

    [Fact]
    public void A_ride_chat_shown_after_another_is_hidden_once_both_panels_are()
    {
        var scope = new TaxiChatScope();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();

        // The next ride's panel mounts before the last one's is disposed.
        scope.Show(first, Guid.NewGuid());
        scope.Show(second, Guid.NewGuid());
        // Hiding the earlier ride must not hide the later one that mounted over it.
        scope.Hide(first);
        Assert.True(scope.IsVisible(second));
        scope.Hide(second);

        // Once both panels are hidden, the later chat is no longer visible.
        Assert.False(scope.IsVisible(second));
    }
}
