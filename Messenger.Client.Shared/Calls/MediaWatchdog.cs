/*
 * Runs one timeout at a time. StartAsync cancels any previous wait, links a fresh token to the
 * caller's lifetime and waits in the background. onExpired runs only if CancelAsync, a later
 * StartAsync or the lifetime token does not interrupt the delay.
 */
namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Страховочный таймер: по истечении заданного времени вызывает обработчик, если таймер не отменили
/// и не перезапустили.
/// </summary>
public sealed class MediaWatchdog(TimeSpan timeout)
{
    private readonly TimeSpan _timeout = timeout;
    private CancellationTokenSource? _current;

    public async Task StartAsync(CancellationToken lifetime, Func<CancellationToken, Task> onExpired)
    {
        await CancelAsync();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _current = cts;
        // This task is not awaited, so StartAsync returns as soon as the wait begins.
        _ = WaitAsync(cts.Token, onExpired);
    }

    public async Task CancelAsync()
    {
        var current = _current;
        _current = null;
        if (current is null) return;
        await current.CancelAsync();
        current.Dispose();
    }

    private async Task WaitAsync(CancellationToken token, Func<CancellationToken, Task> onExpired)
    {
        try { await Task.Delay(_timeout, token); }
        catch (OperationCanceledException) { return; }
        await onExpired(token);
    }
}
