using Messenger.Client.Core;
using Microsoft.AspNetCore.SignalR;

namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Подключение к хабу сигнализации звонков с повторными попытками и доставка
/// сообщения о завершении звонка.
/// </summary>
public sealed class CallSignaling(CallClient call)
{
    private readonly CallClient _call = call;

    private int _connecting;

    public async Task ConnectAsync(string hubUrl, Func<Task> onConnected, CancellationToken ct)
    {
        // Only one connect loop runs at a time; a concurrent call returns at once without waiting.
        if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0)
            return;
        try
        {
            var delay = TimeSpan.FromSeconds(2);
            // The loop ends only once onConnected has run: a connected hub whose check failed tries again.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await _call.ConnectAsync(hubUrl, ct);
                    await onConnected();
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch { /* откат и новая попытка */ }
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                // Backoff doubles up to 15 s: 2, 4, 8, 15, 15 …
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 15));
            }
        }
        finally { Interlocked.Exchange(ref _connecting, 0); }
    }

    /// <summary>
    /// Сообщение о завершении звонка повторяется при сбое: если оно не дойдёт, сессию на сервере
    /// закроет только TTL.
    /// </summary>
    private const int MaxHangUpAttempts = 6;

    private static readonly TimeSpan HangUpRetryDelay = TimeSpan.FromSeconds(5);

    public void NotifyHangUp(Guid peerId, string callId, CancellationToken ct)
    {
        if (peerId == Guid.Empty || string.IsNullOrWhiteSpace(callId)) return;
        // The retry loop uses its own task and CancellationToken.None, so the caller does not wait
        // for delivery.
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < MaxHangUpAttempts; attempt++)
            {
                // Only transport failures are retried; a HubException means the server answered,
                // so it ends the loop.
                try { await _call.HangUpAsync(peerId, callId); }
                catch (HubException) { /* ответ сервера — повтор бессмыслен */ }
                catch { if (!await Wait()) return; continue; }
                // Reached after success or a HubException; the log line below runs only once all
                // six attempts have failed.
                return;

                async Task<bool> Wait()
                {
                    try
                    {
                        // Cancelling ct ends the retries silently, without the log message.
                        await Task.Delay(HangUpRetryDelay, ct);
                        return true;
                    }
                    catch (OperationCanceledException) { return false; }
                }
            }
            Console.WriteLine("tgCall: не удалось сообщить серверу о завершении звонка — сессию добьёт TTL");
        }, CancellationToken.None);
    }
}
