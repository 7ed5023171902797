/*
 * Renders the login page over services wired by hand around one scripted handler, so each sign-in
 * path runs through the real token store and refresher. Answer stores every request body in
 * _bodies and picks its reply by path; /auth/verify reads the latest body to choose between a
 * registration prompt, a token, or an error carrying an attempt count. Both flows end in
 * AssertSignedIn, which checks the navigation target and that _token was written to localStorage
 * through JS interop.
 */
using System.Net;
using System.Text.Json;
using Bunit;
using Messenger.Client.Core;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Pages;
using Messenger.Contracts;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;

namespace Messenger.Client.Tests;

/// <summary>The login page against a scripted sign-in server.</summary>
public class LoginTests : IAsyncLifetime
{
    private readonly BunitContext _context = new();
    private BunitJSInterop JSInterop => _context.JSInterop;
    private BunitServiceProvider Services => _context.Services;
    /// <summary>
    /// A JWT for a random subject that expires five minutes after the test class is constructed;
    /// every successful route hands out this same token.
    /// </summary>
    private readonly string _token = Tokens.Jwt(new { sub = Guid.NewGuid(), exp = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() });
    private readonly List<string> _bodies = [];

    public LoginTests()
    {
        // Loose mode lets the page's unplanned JS calls, including the localStorage writes,
        // succeed and be recorded as invocations.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        // The refresher and the page's HttpClient share one handler, so every request reaches
        // Answer and fills _bodies.
        var handler = new RouteHandler(Answer);
        var endpoints = new AuthEndpointProvider("/auth");
        var refresher = new TokenRefresher(new HttpClient(handler) { BaseAddress = new Uri("http://app/") }, endpoints);
        // Built over bUnit's JS runtime, so the store's writes appear in JSInterop.Invocations,
        // where AssertSignedIn looks for them.
        var store = new BrowserTokenStore(JSInterop.JSRuntime, refresher, TimeProvider.System);
        Services.AddSingleton(new HttpClient(handler) { BaseAddress = new Uri("http://app/") });
        Services.AddSingleton<IAuthEndpointProvider>(endpoints);
        Services.AddSingleton(refresher);
        Services.AddSingleton<ITokenStore>(store);
        // The auth state provider reads from the same store instance that the page writes to.
        Services.AddSingleton(new JwtAuthStateProvider(store));
        Services.AddSingleton(TimeProvider.System);
        Services.AddSingleton<IPasskeyAuthLauncher, UnsupportedPasskeyAuthLauncher>();
        Services.AddSingleton<ITelegramAuthLauncher, UnsupportedTelegramAuthLauncher>();
        Services.AddSingleton<IExternalUriLauncher>(new Messenger.Client.Shared.Services.BrowserExternalUriLauncher(JSInterop.JSRuntime));
    }

    private HttpResponseMessage Answer(HttpRequestMessage request)
    {
        // Bodies are recorded before routing so the verify branches can read the current request
        // as _bodies[^1]; requests without content add nothing.
        if (request.Content is not null) _bodies.Add(request.Content.ReadAsStringAsync().Result);
        var expires = DateTimeOffset.UtcNow.AddMinutes(5);
        // The config answers turn on the WhatsApp reverse login and turn off the Telegram bot and
        // passkey options that the page offers.
        return request.RequestUri!.AbsolutePath switch
        {
            "/auth/passkey/config" => RouteHandler.Json(new PasskeyAuthConfigResponse(false, 0)),
            "/auth/whatsapp/config" => RouteHandler.Json(new ReverseLoginConfigResponse(true)),
            "/auth/telegram-bot/config" => RouteHandler.Json(new ReverseLoginConfigResponse(false)),
            "/auth/telegram/config" => RouteHandler.Json(new TelegramAuthConfigResponse(false, false, true)),
            "/auth/agreement" => RouteHandler.Json(new AgreementInfoResponse("1.1")),
            "/auth/whatsapp/start" => RouteHandler.Json(new ReverseLoginStartResponse("http://bot/?key=K1", "K1", expires, "a1", "t1")),
            "/auth/whatsapp/status" => RouteHandler.Json(new ReverseLoginStatusResponse("code_sent", expires, "+996 *** **123")),
            "/auth/send-code" => new HttpResponseMessage(HttpStatusCode.NoContent),
            "/auth/verify" when _bodies[^1].Contains("\"00000\"") && _bodies[^1].Contains("996555123456")
                => RouteHandler.Json(new AuthTokenResponse(null, null, NeedsRegistration: true)),
            "/auth/verify" when _bodies[^1].Contains("\"00000\"") => RouteHandler.Json(new AuthTokenResponse(_token, null)),
            "/auth/verify" => RouteHandler.Json(new AuthErrorResponse("invalid_code", 4), HttpStatusCode.BadRequest),
            "/auth/register" => RouteHandler.Json(new AuthTokenResponse(_token, null)),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        };
    }

    public Task InitializeAsync() => Task.CompletedTask;

    // MudBlazor's services only dispose asynchronously.
    public Task DisposeAsync() => _context.DisposeAsync().AsTask();

    /// <summary>
    /// Takes the first button whose text contains the label and throws if there is none, which is
    /// why the first click sits inside WaitForAssertion until the page has loaded its config.
    /// </summary>
    private static void Click(IRenderedComponent<Login> login, string text) =>
        login.FindAll("button").First(b => b.TextContent.Contains(text)).Click();

    private void AssertSignedIn()
    {
        Assert.EndsWith("/", Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri);
        // The store must have called localStorage.setItem with the issued token as its second
        // argument.
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "localStorage.setItem" && Equals(i.Arguments[1], _token));
    }

    [Fact]
    public async Task Development_code_registers_a_new_phone_after_a_wrong_code()
    {
        var login = _context.Render<Login>();
        login.WaitForAssertion(() => Click(login, "Войти тестовым кодом"));
        // The digits are typed without a country prefix; the verify route later finds them in the
        // body with one.
        await login.WaitForElement(".digits-field input").InputAsync(new() { Value = "555123456" });
        Click(login, "Далее");
        await login.WaitForElement(".code-field input").InputAsync(new() { Value = "11111" });
        Click(login, "Войти");
        // The wrong code hits the error branch, and the page shows the remaining attempt count
        // from that error.
        login.WaitForAssertion(() => Assert.Contains("Осталось попыток: 4", login.Markup));

        await login.Find(".code-field input").InputAsync(new() { Value = "00000" });
        Click(login, "Войти");
        // The good code for this phone returns NeedsRegistration, which switches the page to the
        // profile form.
        login.WaitForAssertion(() => Assert.Contains("Создайте профиль", login.Markup));
        await login.Find(".login-field input").InputAsync(new() { Value = "Анна" });
        await login.Find(".agreement-consent input[type=checkbox]").ChangeAsync(new() { Value = true });
        Click(login, "Зарегистрироваться");

        login.WaitForAssertion(AssertSignedIn);
        // The last body is the register request, whose agreement version comes from the
        // /auth/agreement answer.
        var register = JsonDocument.Parse(_bodies[^1]).RootElement;
        Assert.Equal("Анна", register.GetProperty("name").GetString());
        Assert.Equal("1.1", register.GetProperty("agreementVersion").GetString());
    }

    [Fact]
    public async Task Reverse_login_reaches_the_code_step_and_signs_in_with_the_attempt()
    {
        var login = _context.Render<Login>();
        login.WaitForAssertion(() => Click(login, "Продолжить через WhatsApp"));

        // The status poll answers code_sent after one 2 s tick.
        login.WaitForAssertion(() => Assert.Contains("Введите код", login.Markup));
        // The masked phone comes from the status answer and is shown on the code step.
        Assert.Contains("+996 *** **123", login.Markup);
        await login.Find(".code-field input").InputAsync(new() { Value = "00000" });
        Click(login, "Войти");

        login.WaitForAssertion(AssertSignedIn);
        // The verify body carries the attempt id and token from the start answer, tying the code
        // to that reverse-login attempt.
        var verify = JsonDocument.Parse(_bodies[^1]).RootElement;
        Assert.Equal("a1", verify.GetProperty("attemptId").GetString());
        Assert.Equal("t1", verify.GetProperty("token").GetString());
    }
}
