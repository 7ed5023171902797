/*
 * Maps a CallStatusModel to the call-screen status line by switching on its State; the Connected
 * case formats the elapsed time through Duration and may add a muted note.
 */
using Messenger.Contracts;

namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Текст статуса на экране звонка по его состоянию. Функция без состояния,
/// чтобы строки можно было проверять юнит-тестом.
/// </summary>
public static class CallStatus
{
    public static string Text(CallStatusModel call)
    {
        switch (call.State)
        {
            case CallState.Calling:
                return call.Video ? "Видеовызов…" : "Вызов…";
            case CallState.Ringing:
                return call.Accepting ? "Соединение…" :
                    call.Video ? "Входящий видеозвонок" : "Входящий звонок";
            case CallState.Connecting:
                // «Переподключение…» — только если соединение уже устанавливалось.
                return call.Reconnecting && call.EverConnected ? "Переподключение…" : "Соединение…";
            case CallState.Connected:
                if (call.Reconnecting) return "Переподключение…";
                return call.Muted
                    ? $"{Duration(call.Elapsed)} · Микрофон выключен"
                    : Duration(call.Elapsed);
            default:
                // Idle, and any state not listed above, shows no text.
                return "";
        }
    }

    public static string Duration(TimeSpan elapsed)
    {
        // Negative spans clamp to zero and fractions are truncated. For 3725.9 s this gives 1
        // hour, 2 minutes and 5 seconds, shown as 01:02:05; 125 s has no hours and shows 02:05.
        var total = Math.Max(0, (int)elapsed.TotalSeconds);
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var seconds = total % 60;
        return hours > 0
            ? $"{hours:00}:{minutes:00}:{seconds:00}"
            : $"{minutes:00}:{seconds:00}";
    }
}
