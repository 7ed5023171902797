// Part of the messenger stand-in server. Replaces the real server's token service and API
// authentication: HS256 JWT access tokens signed with a per-process key, the Bearer/access_token
// check, and the filter that guards the API (sign-in required, agreement accepted).
using System.Buffers.Text;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Messenger.Contracts;

namespace Messenger.StandIn;

public sealed class Tokens(IConfiguration config)
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    private readonly TimeSpan _lifetime = TimeSpan.FromMinutes(config.GetValue("Auth:AccessTokenMinutes", 15));

    public string Issue(User user)
    {
        var now = DateTimeOffset.UtcNow;
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = user.Id, name = user.Name, iat = now.ToUnixTimeSeconds(), exp = now.Add(_lifetime).ToUnixTimeSeconds(),
        }));
        return $"{header}.{payload}.{Sign($"{header}.{payload}")}";
    }

    /// <summary>The user id of a token this process signed and that has not expired; else null.</summary>
    public Guid? Validate(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || !IsSigned($"{parts[0]}.{parts[1]}", parts[2]))
            return null;
        try
        {
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var exp = DateTimeOffset.FromUnixTimeSeconds(payload.RootElement.GetProperty("exp").GetInt64());
            return exp > DateTimeOffset.UtcNow ? payload.RootElement.GetProperty("sub").GetGuid() : null;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    public static string NewRefreshToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>The HMAC of data under this process's key, as access tokens and room tokens carry it.</summary>
    public string Sign(string data) => Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(data)));

    public bool IsSigned(string data, string signature) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(data)), Encoding.ASCII.GetBytes(signature));

    /// <summary>
    /// Sets HttpContext.User from "Authorization: Bearer" or, for /hubs/*, the access_token query
    /// parameter. A hub request without a valid token gets 401.
    /// </summary>
    public static async Task Authenticate(HttpContext context, RequestDelegate next)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var isHub = context.Request.Path.StartsWithSegments("/hubs");
        string? token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..]
            : isHub ? context.Request.Query["access_token"].ToString() : null;
        if (!string.IsNullOrEmpty(token) && context.RequestServices.GetRequiredService<Tokens>().Validate(token) is { } userId)
            context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId.ToString())], "Bearer"));
        else if (isHub)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        await next(context);
    }
}

public static class Access
{
    public static Guid UserId(this HttpContext context) =>
        Guid.Parse(context.User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// 401 without a valid token of a known user; with agreementGate, 428 agreement_not_accepted
    /// while the user's accepted edition differs from the required one.
    /// </summary>
    public static RouteGroupBuilder RequireUser(this RouteGroupBuilder group, bool agreementGate) =>
        group.AddEndpointFilter(async (context, next) =>
        {
            var store = context.HttpContext.RequestServices.GetRequiredService<Store>();
            var id = context.HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            string? accepted, required;
            lock (store.Gate)
            {
                if (id is null || !store.Users.TryGetValue(Guid.Parse(id), out var user)) return Results.Unauthorized();
                (accepted, required) = (user.AgreementVersion, store.RequiredVersion);
            }
            if (agreementGate && accepted != required)
                return Results.Json(new AuthErrorResponse("agreement_not_accepted", RequiredVersion: required),
                    statusCode: StatusCodes.Status428PreconditionRequired);
            return await next(context);
        });
}
