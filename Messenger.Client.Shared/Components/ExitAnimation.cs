namespace Messenger.Client.Shared.Components;

/// <summary>
/// Анимация выхода экрана: сначала он проигрывает снятие состояния, потом уходит.
/// </summary>
public sealed class ExitAnimation : IDisposable
{
    private readonly TimeSpan _duration;
    private readonly TimeProvider _time;
    private CancellationTokenSource? _pending;

    public ExitAnimation(TimeSpan duration, TimeProvider? timeProvider = null)
    {
        _duration = duration;
        _time = timeProvider ?? TimeProvider.System;
    }

    public bool IsRunning { get; private set; }

    /// <summary>Запустить выход; <paramref name="finish"/> выполнится, когда анимация отыграла.</summary>
    public void Begin(Func<Task> finish)
    {
        // Starting again cancels any exit already under way, so only the latest finish callback
        // can run.
        Cancel();
        IsRunning = true;
        var cancellation = new CancellationTokenSource();
        _pending = cancellation;
        // This is fire-and-forget. RunAsync handles cancellation and disposal itself, so no
        // exception from those escapes.
        _ = RunAsync(finish, cancellation.Token);
    }

    /// <summary>Отменить выход, если экран вернулся в видимый.</summary>
    public void Cancel()
    {
        IsRunning = false;
        var pending = _pending;
        // _pending is cleared before Cancel and Dispose, so calling this again, or Dispose after
        // Cancel, does nothing.
        _pending = null;
        if (pending is null)
        {
            return;
        }
        pending.Cancel();
        pending.Dispose();
    }

    public void Dispose() => Cancel();

    private async Task RunAsync(Func<Task> finish, CancellationToken token)
    {
        try
        {
            await Task.Delay(_duration, _time, token);
            // This guards against a cancel that lands just as the delay completes, so finish does
            // not run after Cancel.
            if (token.IsCancellationRequested)
            {
                return;
            }
            IsRunning = false;
            // Exceptions thrown by finish, other than the two caught below, fault the discarded
            // task and are not observed.
            await finish();
        }
        catch (OperationCanceledException)
        {
            // Выход отменили, не дождавшись конца анимации.
        }
        catch (ObjectDisposedException)
        {
            // Источник отмены освободили, пока анимация шла.
        }
    }
}
