/*
 * Implements ISoundService by calling functions on a global tgSound JavaScript object through
 * IJSRuntime. EnsureLoadedAsync registers four named sounds by file path once, and every other
 * call then plays, stops or queries them by name.
 */
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// ISoundService backed by the tgSound JS module.
/// </summary>
public sealed class SoundService : ISoundService
{
    private readonly IJSRuntime _js;
    private bool _loaded;

    public SoundService(IJSRuntime js)
    {
        _js = js;
    }

    public async Task EnsureLoadedAsync()
    {
        if (_loaded)
        {
            return;
        }

        // _loaded is set only after all four loads finish, so if any load throws, the flag stays
        // false and the next call repeats every load from the first.
        await _js.InvokeVoidAsync("tgSound.load", "message-in", "sounds/message-in.wav", false, 0.55);
        await _js.InvokeVoidAsync("tgSound.load", "ringtone-in", "sounds/ringtone-in.wav", true, 0.38);
        await _js.InvokeVoidAsync("tgSound.load", "ringtone-out", "sounds/ringtone-out.wav", true, 0.32);
        await _js.InvokeVoidAsync("tgSound.load", "call-ended", "sounds/call-ended.wav", false, 0.45);
        _loaded = true;
    }

    public Task PlayMessageInAsync() => _js.InvokeVoidAsync("tgSound.play", "message-in").AsTask();

    /// <summary>
    /// Plays the same "message-in" clip used for ordinary messages, with an extra numeric argument
    /// passed to tgSound.play.
    /// </summary>
    public Task PlayMentionAsync() =>
        _js.InvokeVoidAsync("tgSound.play", "message-in", 1.32).AsTask();

    /// <summary>
    /// Unlike the other play calls, this one returns the boolean that tgSound.play reports.
    /// </summary>
    public async Task<bool> PlayRingtoneInAsync() => await _js.InvokeAsync<bool>("tgSound.play", "ringtone-in");

    public Task StopRingtoneInAsync() => _js.InvokeVoidAsync("tgSound.stop", "ringtone-in").AsTask();

    public Task PlayRingtoneOutAsync() => _js.InvokeVoidAsync("tgSound.play", "ringtone-out").AsTask();

    public Task StopRingtoneOutAsync() => _js.InvokeVoidAsync("tgSound.stop", "ringtone-out").AsTask();

    public Task PlayCallEndedAsync() => _js.InvokeVoidAsync("tgSound.play", "call-ended").AsTask();

    public async Task<bool> IsMutedAsync() => await _js.InvokeAsync<bool>("tgSound.isMuted");

    public Task SetMutedAsync(bool muted) => _js.InvokeVoidAsync("tgSound.setMuted", muted).AsTask();

    public async Task<bool> IsPageVisibleAsync() => await _js.InvokeAsync<bool>("tgSound.isPageVisible");
}
