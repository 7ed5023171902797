/*
 * Tests token storage, renewal, logout and the agreement gate below the UI. Store builds a
 * BrowserTokenStore over a LocalStorageJs instance and a refresher whose HTTP goes to the given
 * server function. It also returns the LocalStorageJs and handler so tests can inspect stored
 * items and requested paths. Expiry times are set relative to one shared Now.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Messenger.Client.Core;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Legal;
using Messenger.Contracts;
using Messenger.Contracts.Legal;

namespace Messenger.Client.Tests;

public class SignInTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static (BrowserTokenStore Store, LocalStorageJs Js, RouteHandler Server) Store(
        Func<HttpRequestMessage, HttpResponseMessage> server)
    {
        var handler = new RouteHandler(server);
        var refresher = new TokenRefresher(new HttpClient(handler) { BaseAddress = new Uri("http://app/") },
            new AuthEndpointProvider("/auth"));
        var js = new LocalStorageJs();
        return (new BrowserTokenStore(js, refresher, TimeProvider.System), js, handler);
    }

    [Fact]
    public async Task Stored_token_signs_in_with_its_subject_and_no_token_is_anonymous()
    {
        var user = Guid.NewGuid();
        // The server throws, so any refresh attempt would fail the test.
        var (store, _, _) = Store(_ => throw new InvalidOperationException("no refresh expected"));
        var auth = new JwtAuthStateProvider(store);
        // An empty store gives an anonymous user.
        Assert.False((await auth.GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);

        // The sub and name claims become the subject claim and the identity name.
        await store.SetTokensAsync(Tokens.Jwt(new { sub = user, name = "Ann", exp = Now.AddMinutes(5).ToUnixTimeSeconds() }), null);
        var state = await auth.GetAuthenticationStateAsync();

        Assert.True(state.User.Identity!.IsAuthenticated);
        Assert.Equal(user.ToString(), state.User.FindFirst("sub")!.Value);
        Assert.Equal("Ann", state.User.Identity.Name);
    }

    [Fact]
    public async Task Expired_token_is_renewed_from_the_cookie_and_survives_a_reload()
    {
        var fresh = Tokens.Jwt(new { sub = Guid.NewGuid(), exp = Now.AddMinutes(5).ToUnixTimeSeconds() });
        var (store, js, server) = Store(_ => RouteHandler.Json(new AuthTokenResponse(fresh, null)));
        // This token expired a minute ago, so reading an access token has to renew it.
        await store.SetTokensAsync(Tokens.Jwt(new { sub = Guid.NewGuid(), exp = Now.AddMinutes(-1).ToUnixTimeSeconds() }), null);

        Assert.Equal(fresh, await store.GetAccessTokenAsync());
        // Renewal makes exactly one request, to /auth/refresh.
        Assert.Equal(["/auth/refresh"], server.Paths);
        // A new store over the same localStorage is what a reload sees.
        var reloaded = new BrowserTokenStore(js, null!, TimeProvider.System);
        Assert.Equal(fresh, await reloaded.GetCachedAccessTokenAsync());
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, true)]
    public async Task A_rejected_renewal_signs_out_while_an_unreachable_server_keeps_the_session(
        HttpStatusCode status, bool kept)
    {
        var expired = Tokens.Jwt(new { sub = Guid.NewGuid(), exp = Now.AddMinutes(-1).ToUnixTimeSeconds() });
        var (store, js, _) = Store(_ => new HttpResponseMessage(status));
        await store.SetTokensAsync(expired, null);

        // On 401 the expired token is dropped and storage is emptied; on 503 the expired token is
        // returned and its one item stays.
        Assert.Equal(kept ? expired : null, await store.GetAccessTokenAsync());
        Assert.Equal(kept, js.Items.Count == 1);
    }

    [Fact]
    public async Task Logout_goes_on_when_the_server_cannot_be_reached()
    {
        var refresher = new TokenRefresher(
            new HttpClient(new RouteHandler(_ => throw new HttpRequestException("offline"))) { BaseAddress = new Uri("http://app/") },
            new AuthEndpointProvider("/auth"));

        // Both calls, with and without a refresh token, must complete even though the handler
        // throws.
        await refresher.LogoutAsync();
        await refresher.LogoutAsync("refresh-token");
    }

    [Theory]
    [InlineData("/me", true)]
    [InlineData("/legal/agreement/status", false)]
    public async Task Agreement_refusal_raises_the_gate_except_on_the_agreement_endpoints(string path, bool raised)
    {
        var signal = new AgreementGateSignal();
        var seen = false;
        signal.Required += () => seen = true;
        // The gate handler wraps a server that answers every request 428 with an agreement error.
        var http = new HttpClient(new AgreementRequiredHandler(signal)
        {
            InnerHandler = new RouteHandler(_ => RouteHandler.Json(
                new AuthErrorResponse("agreement_not_accepted", RequiredVersion: "1.2"), (HttpStatusCode)428))
        }) { BaseAddress = new Uri("http://app/") };

        using var response = await http.GetAsync(path);

        // Only a request outside the agreement endpoints fires Required and records the version.
        Assert.Equal(raised, seen);
        Assert.Equal(raised ? "1.2" : null, signal.RequiredVersion);
        // The caller can still read the body the handler looked at.
        Assert.Equal("agreement_not_accepted", (await response.Content.ReadFromJsonAsync<AuthErrorResponse>())!.Error);
    }

    [Fact]
    public void Agreement_hash_is_the_same_in_every_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // The Thai culture's default calendar is the Thai Buddhist one, so any date built with
            // the current culture would change its year and so change the text.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            // Rebuilds the text through the private static builder under that culture and compares
            // it with the stored CanonicalText.
            var text = typeof(UserAgreement).GetMethod("BuildCanonicalText",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);
            Assert.Equal(UserAgreement.CanonicalText, text);
            Assert.Contains("\n2026-09-18\n", UserAgreement.CanonicalText);
        }
        finally
        {
            // Restored in finally so later tests on this thread see the culture they started with.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
