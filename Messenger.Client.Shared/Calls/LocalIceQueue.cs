namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Локальные ICE-кандидаты, появившиеся до готовности локального описания, копятся в очереди
/// и выдаются по порядку при <see cref="Release"/>. <see cref="Reset"/> очищает очередь, чтобы
/// кандидаты прошлого вызова не попали в следующий.
/// </summary>
public sealed class LocalIceQueue
{
    private bool _ready;

    /// <summary>True — кандидат отложен в очередь; false — описание готово, кандидат передаётся сразу.</summary>
    public bool Defer(string candidate)
    {
        lock (_gate)
        {
            // Once ready, candidates are never queued; the caller sends them at once.
            if (_ready) return false;
            _pending.Enqueue(candidate);
            return true;
        }
    }

    /// <summary>Локальное описание установлено: возвращает накопленных кандидатов по порядку и очищает очередь.</summary>
    public IReadOnlyList<string> Release()
    {
        lock (_gate)
        {
            // Ready is set under the same lock as the drain, so no candidate can slip into the
            // queue after it was emptied.
            _ready = true;
            var drained = _pending.ToArray();
            _pending.Clear();
            return drained;
        }
    }

    /// <summary>
    /// Очищает очередь и задаёт готовность под одной блокировкой.
    /// </summary>
    public void Reset(bool ready)
    {
        lock (_gate)
        {
            // With ready true, later candidates bypass the queue at once.
            _ready = ready;
            _pending.Clear();
        }
    }

    private readonly Queue<string> _pending = new();
    private readonly object _gate = new();
}
