// Part of the messenger stand-in server. Replaces the real server's sign-in: sign-in configs,
// dev code login (the code is always 00000), registration, refresh/logout with the HttpOnly
// refresh cookie, the WhatsApp / Telegram-bot reverse login, and plain stand-ins for the
// sign-in services themselves (a page or POST where "the phone messages the bot", a Telegram
// page that asks which phone signs in; passkey stays off).
using System.Net;
using System.Security.Cryptography;
using Messenger.Contracts;

namespace Messenger.StandIn;

/// <summary>What the phone sends the sign-in bot: its number and the message text.</summary>
public sealed record BotMessage(string Phone, string Text);

public static class Auth
{
    private const string DevCode = "00000";
    private const int MaxAttempts = 5;
    private const string RefreshCookie = "refresh_token";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AttemptLifetime = TimeSpan.FromMinutes(5);
    private static readonly string[] Slugs = ["whatsapp", "telegram-bot"];

    public static void MapAuth(this WebApplication app)
    {
        var auth = app.MapGroup("/auth");
        auth.MapGet("/passkey/config", () => new PasskeyAuthConfigResponse(false, 0));
        auth.MapGet("/passkey/start", () => Results.Redirect("/login?passkey_error=unavailable"));
        // Enabled: the client's Telegram button runs the telegram-bot reverse flow while that is on.
        auth.MapGet("/telegram/config", () => new TelegramAuthConfigResponse(true, false, true));
        auth.MapGet("/telegram/start", TelegramStart);
        auth.MapGet("/whatsapp/config", () => new ReverseLoginConfigResponse(true));
        auth.MapGet("/telegram-bot/config", () => new ReverseLoginConfigResponse(true));
        auth.MapGet("/agreement", (Store store) => new AgreementInfoResponse(store.RequiredVersion));
        auth.MapPost("/send-code", SendCode);
        auth.MapPost("/verify", Verify);
        auth.MapPost("/register", Register);
        auth.MapPost("/refresh", Refresh);
        auth.MapPost("/logout", Logout);
        auth.MapPost("/{slug}/start", StartReverse);
        auth.MapPost("/{slug}/status", ReverseStatus);
        app.MapGet("/stand-in/bot/{slug}", BotPage);
        app.MapPost("/stand-in/bot/{slug}", BotReceive);
    }

    private static IResult Error(string error, int status = StatusCodes.Status400BadRequest, int? attemptsRemaining = null) =>
        Results.Json(new AuthErrorResponse(error, attemptsRemaining), statusCode: status);

    private static IResult SendCode(SendCodeRequest request, Store store, ILogger<Store> log)
    {
        if (!KyrgyzPhoneNumber.TryNormalize(request.Phone, out var phone)) return Error("invalid_phone");
        lock (store.Gate) store.Codes[phone] = new CodeEntry { AttemptsLeft = MaxAttempts, ExpiresAt = DateTimeOffset.UtcNow + CodeLifetime };
        log.LogInformation("Sign-in code {Code} sent to {Phone}", DevCode, phone);
        return Results.NoContent();
    }

    /// <summary>
    /// Checks the code against the phone it was sent to (in the reverse flow, the phone the
    /// attempt confirmed). Call under the lock. Returns the phone, or the error to answer.
    /// </summary>
    private static (string? Phone, IResult? Error) CheckCode(Store store, string phone, string code, string? attemptId, string? token)
    {
        if (attemptId is not null)
        {
            if (!store.Attempts.TryGetValue(attemptId, out var attempt) || attempt.Token != token || attempt.Phone is null)
                return (null, Error("no_active_code"));
            phone = attempt.Phone;
        }
        else if (!KyrgyzPhoneNumber.TryNormalize(phone, out phone)) return (null, Error("invalid_phone"));

        if (!store.Codes.TryGetValue(phone, out var entry)) return (null, Error("no_active_code"));
        if (entry.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            store.Codes.Remove(phone);
            return (null, Error("expired"));
        }
        if (entry.AttemptsLeft <= 0) return (null, Error("too_many_attempts"));
        if (code.Trim() != DevCode)
        {
            entry.AttemptsLeft--;
            return (null, Error("invalid_code", attemptsRemaining: entry.AttemptsLeft));
        }
        return (phone, null);
    }

    private static IResult Verify(VerifyRequest request, HttpContext context, Store store, Tokens tokens)
    {
        lock (store.Gate)
        {
            var (phone, error) = CheckCode(store, request.Phone, request.Code, request.AttemptId, request.Token);
            if (error is not null) return error;
            // A new phone keeps its code for /auth/register.
            if (store.FindByPhone(phone!) is not { } user) return Results.Ok(new AuthTokenResponse(null, null, NeedsRegistration: true));
            store.Codes.Remove(phone!);
            return SignIn(context, store, tokens, user);
        }
    }

    private static IResult Register(RegisterRequest request, HttpContext context, Store store, Tokens tokens)
    {
        lock (store.Gate)
        {
            var (phone, error) = CheckCode(store, request.Phone, request.Code, request.AttemptId, request.Token);
            if (error is not null) return error;
            var name = request.Name?.Trim();
            if (string.IsNullOrEmpty(name)) return Error("name_required");
            if (request.AgreementVersion != store.RequiredVersion) return Error("agreement_not_accepted", StatusCodes.Status409Conflict);
            store.Codes.Remove(phone!);
            var user = store.FindByPhone(phone!);
            if (user is null)
            {
                user = new User { Id = Guid.NewGuid(), Phone = phone!, Name = name, AgreementVersion = request.AgreementVersion };
                store.Users[user.Id] = user;
            }
            return SignIn(context, store, tokens, user);
        }
    }

    /// <summary>Issues an access token and sets a new refresh cookie. Call under the lock.</summary>
    private static IResult SignIn(HttpContext context, Store store, Tokens tokens, User user)
    {
        SetRefreshCookie(context, store, user);
        return Results.Ok(new AuthTokenResponse(tokens.Issue(user), null));
    }

    private static void SetRefreshCookie(HttpContext context, Store store, User user)
    {
        var refresh = Tokens.NewRefreshToken();
        store.RefreshTokens[refresh] = user.Id;
        context.Response.Cookies.Append(RefreshCookie, refresh, new CookieOptions
        {
            HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/auth", Expires = DateTimeOffset.UtcNow.AddDays(30),
        });
    }

    /// <summary>The refresh token from the cookie, or from a JSON body {refreshToken} (native clients).</summary>
    private static async Task<string?> RefreshTokenOf(HttpContext context)
    {
        if (context.Request.Cookies[RefreshCookie] is { Length: > 0 } cookie) return cookie;
        if (!context.Request.HasJsonContentType()) return null;
        try
        {
            return (await context.Request.ReadFromJsonAsync<RefreshTokenRequest>())?.RefreshToken;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static async Task<IResult> Refresh(HttpContext context, Store store, Tokens tokens)
    {
        var refresh = await RefreshTokenOf(context);
        lock (store.Gate)
        {
            if (refresh is null || !store.RefreshTokens.TryGetValue(refresh, out var userId)) return Results.Unauthorized();
            return Results.Ok(new AuthTokenResponse(tokens.Issue(store.Users[userId]), null));
        }
    }

    private static async Task<IResult> Logout(HttpContext context, Store store)
    {
        var refresh = await RefreshTokenOf(context);
        if (refresh is not null)
            lock (store.Gate) store.RefreshTokens.Remove(refresh);
        context.Response.Cookies.Delete(RefreshCookie, new CookieOptions { Path = "/auth" });
        return Results.NoContent();
    }

    private static IResult StartReverse(string slug, HttpContext context, Store store)
    {
        if (!Slugs.Contains(slug)) return Results.NotFound();
        var attempt = new ReverseAttempt
        {
            Id = Guid.NewGuid().ToString("N"),
            Token = Tokens.NewRefreshToken(),
            Key = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6),
            Slug = slug,
            ExpiresAt = DateTimeOffset.UtcNow + AttemptLifetime,
        };
        lock (store.Gate) store.Attempts[attempt.Id] = attempt;
        var deepLink = $"{context.Request.Scheme}://{context.Request.Host}/stand-in/bot/{slug}?key={attempt.Key}";
        return Results.Ok(new ReverseLoginStartResponse(deepLink, attempt.Key, attempt.ExpiresAt, attempt.Id, attempt.Token));
    }

    private static IResult ReverseStatus(string slug, ReverseLoginStatusRequest request, Store store)
    {
        lock (store.Gate)
        {
            if (!store.Attempts.TryGetValue(request.AttemptId, out var attempt) || attempt.Token != request.Token
                || attempt.Slug != slug || attempt.ExpiresAt <= DateTimeOffset.UtcNow)
                return Results.NotFound();
            var masked = attempt.Phone is { } phone ? $"{phone[..4]} *** **{phone[^3..]}" : null;
            return Results.Ok(new ReverseLoginStatusResponse(attempt.State, attempt.ExpiresAt, masked));
        }
    }

    /// <summary>Stand-in for the bot chat: the phone's number and the text it sends.</summary>
    private static IResult BotPage(string slug, string? key)
    {
        if (!Slugs.Contains(slug)) return Results.NotFound();
        var text = WebUtility.HtmlEncode(key ?? "");
        return Results.Content($$"""
            <!doctype html><meta charset="utf-8"><title>{{slug}} (stand-in)</title>
            <h1>{{slug}}: стенд бота входа</h1>
            <p>Сообщение, которое телефон отправил бы боту. Последнее слово текста — ключ входа.</p>
            <form id="f">
              <p><label>Телефон <input name="phone" value="+996"></label></p>
              <p><label>Текст <input name="text" value="{{text}}" size="40"></label></p>
              <button>Отправить</button>
            </form>
            <p id="reply"></p>
            <script>
            f.onsubmit = async e => {
              e.preventDefault();
              const r = await fetch(location.pathname, { method: 'POST', headers: { 'Content-Type': 'application/json' },
                body: JSON.stringify({ phone: f.phone.value, text: f.text.value }) });
              const body = await r.json();
              document.getElementById('reply').textContent = body.reply ?? body.error;
            };
            </script>
            """, "text/html; charset=utf-8");
    }

    /// <summary>
    /// The bot received the text from the phone: the attempt whose key is the text's last word
    /// moves to code_sent for that phone, and the code is "sent" (logged, and returned as the
    /// bot's reply).
    /// </summary>
    private static IResult BotReceive(string slug, BotMessage message, Store store, ILogger<Store> log)
    {
        if (!KyrgyzPhoneNumber.TryNormalize(message.Phone, out var phone)) return Error("invalid_phone");
        var key = message.Text.Trim().Split(' ')[^1];
        lock (store.Gate)
        {
            var attempt = store.Attempts.Values.FirstOrDefault(a => a.Slug == slug && a.Key == key
                && a.State == "pending" && a.ExpiresAt > DateTimeOffset.UtcNow);
            if (attempt is null) return Error("unknown_key", StatusCodes.Status404NotFound);
            attempt.State = "code_sent";
            attempt.Phone = phone;
            store.Codes[phone] = new CodeEntry { AttemptsLeft = MaxAttempts, ExpiresAt = DateTimeOffset.UtcNow + CodeLifetime };
        }
        log.LogInformation("Sign-in code {Code} sent to {Phone} via {Slug}", DevCode, phone, slug);
        return Results.Ok(new { reply = $"Код для входа: {DevCode}" });
    }

    /// <summary>
    /// Stand-in for Telegram's web sign-in: asks which phone signs in; an existing user gets the
    /// refresh cookie and returns to the app.
    /// </summary>
    private static IResult TelegramStart(string? phone, HttpContext context, Store store)
    {
        if (phone is null)
            return Results.Content("""
                <!doctype html><meta charset="utf-8"><title>Telegram (stand-in)</title>
                <h1>Telegram: стенд входа</h1>
                <form><label>Телефон <input name="phone" value="+996"></label> <button>Войти</button></form>
                <p><a href="/login?telegram_error=access_denied">Отмена</a></p>
                """, "text/html; charset=utf-8");
        lock (store.Gate)
        {
            if (!KyrgyzPhoneNumber.TryNormalize(phone, out var normalized) || store.FindByPhone(normalized) is not { } user)
                return Results.Redirect("/login?telegram_error=registration_not_allowed");
            SetRefreshCookie(context, store, user);
        }
        return Results.Redirect("/login?telegram=success");
    }
}
