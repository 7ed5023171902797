namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Решение по входящему вызову — чистая функция, проверяемая юнит-тестами.
/// </summary>
public static class IncomingCallPolicy
{
    /// <param name="sameCallAlreadyRinging">
    /// Этот же вызов уже обрабатывается — повторное уведомление.
    /// </param>
    /// <param name="sessionActiveOrEnding">Сессия звонка занята или в процессе завершения.</param>
    /// <param name="roomOccupied">Звонковая подсистема уже занята.</param>
    /// <param name="platformSupportsCalls">
    /// Поддерживает ли платформа звонки. Без поддержки вызов игнорируется.
    /// </param>
    public static IncomingCallDecision Decide(bool platformSupportsCalls, bool sameCallAlreadyRinging, bool sessionActiveOrEnding, bool roomOccupied)
    {
        // Duplicate is checked first, so a repeated notice is never answered as Busy or ignored.
        if (sameCallAlreadyRinging) return IncomingCallDecision.Duplicate;
        // Unsupported platforms ignore a call before any busy check, so no busy reply is sent.
        if (!platformSupportsCalls) return IncomingCallDecision.Ignore;
        if (sessionActiveOrEnding || roomOccupied) return IncomingCallDecision.Busy;
        return IncomingCallDecision.Ring;
    }
}
