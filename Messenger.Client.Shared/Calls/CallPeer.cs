/*
 * Wraps the browser's WebRTC call functions exposed to JavaScript under tgCall, with each method
 * passing its arguments through IJSRuntime and returning the JS result as a Task. EnsureReadyAsync
 * fetches the ICE server list from the API and hands it, together with a .NET object reference, to
 * tgCall.setup; the other methods then forward offers, answers, candidates and media toggles.
 * Offers, answers and renegotiation descriptions travel between C# and JS as plain strings.
 */
using System.Net.Http.Json;
using Messenger.Contracts;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Обёртка над JS-функциями WebRTC-соединения браузера.
/// </summary>
public sealed class CallPeer(IJSRuntime js, HttpClient http)
{
    private readonly IJSRuntime _js = js;
    private readonly HttpClient _http = http;
    /// <summary>
    /// Only EnsureReadyAsync sets this, and only ever to true; nothing here resets it, so
    /// HangUpAsync leaves the peer marked ready.
    /// </summary>
    public bool IsReady { get; private set; }

    /// <summary>Один раз: получает ICE-конфигурацию с сервера и настраивает JS-сторону звонка.</summary>
    public async Task EnsureReadyAsync<T>(DotNetObjectReference<T> self, string apiBaseUrl) where T : class
    {
        // Because the flag is set only after setup returns, a failed tgCall.setup leaves the peer
        // unready and the next call repeats both the fetch and the setup.
        if (IsReady) return;
        IceServer[]? ice = null;
        // Only network errors and timeouts or cancellations are swallowed; a JSON parse error
        // propagates to the caller.
        try { ice = await _http.GetFromJsonAsync<IceServer[]>($"{apiBaseUrl}/calls/ice-config"); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { /* без конфигурации — пустой список ICE-серверов */ }
        // A failed fetch or a null body falls back to an empty array, so setup never receives
        // null.
        await _js.InvokeVoidAsync("tgCall.setup", self, ice ?? []);
        IsReady = true;
    }

    public Task<string> StartOfferAsync(bool video) => _js.InvokeAsync<string>("tgCall.startOffer", video).AsTask();

    public Task<string> AcceptOfferAsync(string offer, bool video) => _js.InvokeAsync<string>("tgCall.acceptOffer", offer, video).AsTask();

    public Task SetAnswerAsync(string answer) => _js.InvokeVoidAsync("tgCall.setAnswer", answer).AsTask();

    public Task AddIceAsync(string candidate) => _js.InvokeVoidAsync("tgCall.addIce", candidate).AsTask();

    public Task<string> RestartOfferAsync() => _js.InvokeAsync<string>("tgCall.restartOffer").AsTask();

    public Task<string> ApplyRenegotiationAsync(string sdp, bool isOffer) => _js.InvokeAsync<string>("tgCall.applyRenegotiation", sdp, isOffer).AsTask();

    public Task SetMutedAsync(bool muted) => _js.InvokeVoidAsync("tgCall.setMuted", muted).AsTask();

    public Task SetVideoEnabledAsync(bool enabled) => _js.InvokeVoidAsync("tgCall.setVideoEnabled", enabled).AsTask();

    public Task<string> SwitchCameraAsync() => _js.InvokeAsync<string>("tgCall.switchCamera").AsTask();

    public Task SetCompactAsync(bool compact) => _js.InvokeVoidAsync("tgCall.setCompact", compact).AsTask();

    public Task<bool> IsPictureInPictureSupportedAsync() => _js.InvokeAsync<bool>("tgCall.isPictureInPictureSupported").AsTask();

    public Task<bool> EnterPictureInPictureAsync() => _js.InvokeAsync<bool>("tgCall.enterPictureInPicture").AsTask();

    public Task ExitPictureInPictureAsync() => _js.InvokeVoidAsync("tgCall.exitPictureInPicture").AsTask();

    public Task HangUpAsync() => _js.InvokeVoidAsync("tgCall.hangup").AsTask();
}
