namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Отсчёт длительности звонка. Отсчёт начинается с первого вызова <see cref="Started"/>,
/// <see cref="Tick"/> обновляет <see cref="Elapsed"/>, <see cref="Reset"/> всё сбрасывает.
/// </summary>
public sealed class CallDuration
{
    private DateTimeOffset? _connectedAt;

    /// <summary>Соединение с собеседником установлено.</summary>
    public bool PeerConnected { get; private set; }

    /// <summary>Соединение устанавливалось хотя бы раз с последнего <see cref="Reset"/>.</summary>
    public bool EverConnected { get; private set; }

    public TimeSpan Elapsed { get; private set; }

    /// <summary>
    /// Отмечает установленное соединение; выставляет также <see cref="EverConnected"/>.
    /// </summary>
    public void PeerConnectionEstablished()
    {
        PeerConnected = true;
        EverConnected = true;
    }

    /// <summary>Начинает отсчёт при первом вызове. Повторные вызовы не сбрасывают.</summary>
    public void Started(DateTimeOffset now)
    {
        // Only the first call sets the start; e.g. Started(10:00) then Started(10:05) gives
        // Elapsed 5 min, not zero.
        _connectedAt ??= now;
        Elapsed = now - _connectedAt.Value;
    }

    /// <summary>Обновляет <see cref="Elapsed"/> между тиками. False — отсчёт ещё не начат.</summary>
    public bool Tick(DateTimeOffset now)
    {
        if (_connectedAt is not { } started)
            return false;
        // Time is recomputed from the start, not summed, so late or skipped ticks cause no drift.
        Elapsed = now - started;
        return true;
    }

    public void Reset()
    {
        // Both connection flags are also cleared, so status text for the next call will not say
        // "reconnecting" too early.
        _connectedAt = null;
        Elapsed = TimeSpan.Zero;
        PeerConnected = false;
        EverConnected = false;
    }
}
