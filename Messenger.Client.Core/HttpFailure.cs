using System.Net;
using System.Text.Json;

namespace Messenger.Client.Core;

/// <summary>
/// Tells apart a request that never reached the server from one the server
/// rejected — without parsing any status string. HttpClient reports the first
/// as an <see cref="HttpRequestException"/> with no StatusCode, and a
/// <see cref="JsonException"/> means the server did answer.
/// </summary>
public static class HttpFailure
{
    public static bool IsUnreachable(Exception error) =>
        error is HttpRequestException { StatusCode: null } or not (HttpRequestException or JsonException);

    public static HttpStatusCode? StatusOf(Exception error) =>
        (error as HttpRequestException)?.StatusCode;

    public static string Describe(Exception error, string failure)
    {
        if (IsUnreachable(error))
            return "Нет соединения. Действие будет доступно после подключения.";

        // Only 403 gets its own message; every other status gets the generic retry text. failure
        // is the caller's action phrase.
        return StatusOf(error) == HttpStatusCode.Forbidden
            ? $"{failure}: недостаточно прав"
            : $"{failure}. Попробуйте ещё раз";
    }
}
