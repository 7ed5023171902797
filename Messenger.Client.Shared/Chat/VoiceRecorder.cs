/*
 * Records voice messages through the tgVoice JS functions and turns the JS report into a
 * VoiceClip. While recording, a background loop counts whole seconds, raising Ticked each second
 * and LimitReached at the cap. The report is read field by field and tolerates missing or mistyped
 * fields, with the counted seconds as the duration fallback.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Chat;

/// <summary>Запись голосового. Жизненный цикл: StartAsync запускает запись и посекундный таймер →
/// StopAsync останавливает запись и возвращает клип (или null, если записи нет) → CancelAsync отменяет запись
/// без результата, DisposeAsync отменяет её или останавливает таймер.</summary>
public sealed class VoiceRecorder(IJSRuntime js) : IAsyncDisposable
{
    private readonly IJSRuntime _js = js;

    public event Func<Task>? Ticked;

    /// <summary>Предел длительности одного голосового в секундах. По достижении поднимается
    /// <see cref="LimitReached"/>, таймер останавливается.</summary>
    private const int LimitSeconds = 600;

    public bool IsRecording { get; private set; }
    public int Seconds { get; private set; }
    public event Func<Task>? LimitReached;

    /// <summary>
    /// This is the token source of the running tick loop, or null when no loop runs.
    /// </summary>
    private CancellationTokenSource? _ticking;

    public async Task<bool> StartAsync()
    {
        // If the JS start fails or the JS runtime is disconnected, false is returned and no state
        // changes.
        try { await _js.InvokeVoidAsync("tgVoice.start"); }
        catch (JSException) { return false; }
        catch (JSDisconnectedException) { return false; }
        IsRecording = true;
        Seconds = 0;
        // Cancels a loop left from earlier, so only one loop increments Seconds.
        await StopTickingAsync();
        _ticking = new CancellationTokenSource();
        _ = TickAsync(_ticking.Token);
        return true;
    }

    public async Task<VoiceClip?> StopAsync()
    {
        if (!IsRecording) return null;
        IsRecording = false;
        await StopTickingAsync();
        // This is read after the loop is stopped, so it can no longer change while the JS report
        // is awaited.
        var counted = Seconds;

        JsonElement clip;
        try { clip = await _js.InvokeAsync<JsonElement>("tgVoice.stopAndGet"); }
        catch (JSException) { return null; }
        catch (JSDisconnectedException) { return null; }

        // A null or malformed report counts as no recording; a field of another kind as missing.
        if (clip.ValueKind != JsonValueKind.Object)
            return null;
        var base64 = Field(clip, "base64", JsonValueKind.String)?.GetString();
        if (string.IsNullOrEmpty(base64))
            return null;

        var mime = Field(clip, "mime", JsonValueKind.String)?.GetString() ?? "audio/webm";
        // Длительность берётся из отчёта записи; если её нет — со счётчика таймера.
        var reported = Field(clip, "durationMs", JsonValueKind.Number)?.GetDouble() ?? 0;
        // durationMs is rounded to whole seconds (61400 ms gives 61). A missing, zero or negative
        // value uses the counted seconds instead.
        var duration = reported > 0 ? (int)Math.Round(reported / 1000.0) : counted;

        // Параметры MIME (например, codecs) отбрасываются — остаётся только сам тип.
        var contentType = mime.Split(';')[0].Trim();
        // A mime with an empty type part, such as ";codecs=opus", falls back to audio/webm.
        if (string.IsNullOrWhiteSpace(contentType))
            contentType = "audio/webm";

        // A clip rounded to 0 seconds still reports 1.
        return new VoiceClip(
            Convert.FromBase64String(base64),
            contentType,
            FileName(contentType),
            Math.Max(1, duration),
            Messenger.Contracts.Waveform.Downsample(Peaks(clip), Messenger.Contracts.Waveform.TargetBars));
    }

    private static JsonElement? Field(JsonElement clip, string name, JsonValueKind kind) =>
        clip.TryGetProperty(name, out var value) && value.ValueKind == kind ? value : null;

    /// <summary>Форма волны из пиков, снятых во время записи.</summary>
    private static IReadOnlyList<double> Peaks(JsonElement clip)
    {
        // Missing or non-array peaks give an empty list. Non-number entries are skipped, and the
        // numeric peaks keep their order.
        if (!clip.TryGetProperty("peaks", out var peaks) || peaks.ValueKind != JsonValueKind.Array)
            return [];
        var all = new List<double>(peaks.GetArrayLength());
        foreach (var p in peaks.EnumerateArray())
            if (p.ValueKind == JsonValueKind.Number)
                all.Add(p.GetDouble());
        return all;
    }

    public async Task CancelAsync()
    {
        // IsRecording is cleared first, so a later StopAsync returns null.
        IsRecording = false;
        await StopTickingAsync();
        try { await _js.InvokeVoidAsync("tgVoice.cancel"); }
        catch (JSException) { }
        catch (JSDisconnectedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // When not recording, only the tick source is released, for example one left after the
        // loop ended at the limit.
        if (IsRecording) await CancelAsync();
        else await StopTickingAsync();
    }

    private async Task StopTickingAsync()
    {
        var ticking = _ticking;
        _ticking = null;
        if (ticking is null) return;
        await ticking.CancelAsync();
        ticking.Dispose();
    }

    /// <summary>
    /// Matching is by substring: audio/mp4 gives voice.m4a, audio/ogg gives voice.ogg, and anything
    /// else gives voice.webm.
    /// </summary>
    private static string FileName(string contentType)
    {
        // Расширение должно соответствовать содержимому.
        if (contentType.Contains("mp4", StringComparison.Ordinal) || contentType.Contains("m4a", StringComparison.Ordinal))
            return "voice.m4a";
        if (contentType.Contains("ogg", StringComparison.Ordinal))
            return "voice.ogg";
        return "voice.webm";
    }

    private async Task TickAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancellation makes Task.Delay throw TaskCanceledException, which ends the loop
                // quietly.
                await Task.Delay(1000, ct);
                Seconds++;
                if (Ticked is not null)
                    await Ticked();
                // At 600 ticks the loop stops on its own, but IsRecording stays true, so the
                // recording still has to be stopped or cancelled separately.
                if (Seconds >= LimitSeconds)
                {
                    if (LimitReached is not null)
                        await LimitReached();
                    return;
                }
            }
        }
        catch (TaskCanceledException) { }
    }
}
