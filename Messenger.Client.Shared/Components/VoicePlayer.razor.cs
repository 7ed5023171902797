/*
 * Renders a voice message as a play button, a waveform slider and a time and speed footer, and
 * drives a browser audio element through JS interop. Players share one audio element keyed by
 * OwnerId. Toggle and SeekAsync resume or seek when this player owns it; otherwise StartAsync
 * fetches a signed URL from the cascaded ticket cache and asks the browser to play. The browser
 * reports back through the JSInvokable callbacks, which update position, duration and state. Bars
 * come from stored media, or from in-browser analysis for short legacy messages once they become
 * visible. Disposal cancels pending work and releases the element.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Messenger.Client.Shared.Chat;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Components;

public class VoicePlayer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used by the arrow keys; SeekAsync clamps the result to the track.
    /// </summary>
    const double KeyboardStepSeconds = 5d;

    // Older messages without a stored waveform are analyzed from the audio only up to this length.
    const int LegacyAnalysisLimitSeconds = 120;

    // Minimum rendered bar height as a percentage of the host. Keeps quiet regions and the
    // placeholder from disappearing into the line.
    const double MinBarHeight = 12;

    /// <summary>
    /// Stays 1x until the browser-reported speed replaces it after the first render.
    /// </summary>
    double _speed = 1d;
    /// <summary>
    /// Cancelled on dispose, which aborts pending ticket fetches; code after each await also checks
    /// _disposed.
    /// </summary>
    CancellationTokenSource _lifetime = new();
    ElementReference _track;
    /// <summary>
    /// Created lazily and reused by both the visibility observer and playback, so the browser can
    /// reach the JSInvokable methods. It is disposed with the component.
    /// </summary>
    DotNetObjectReference<VoicePlayer>? _ref;
    /// <summary>
    /// Cache behind Bars; analysis replaces it with the decoded waveform.
    /// </summary>
    IReadOnlyList<int>? _bars;

    bool _disposed;
    bool _playing;
    bool _loading;
    bool _failed;
    bool _waveformLoading;
    bool _waveformAvailable;
    /// <summary>
    /// Set when OnFailed retries with a fresh URL. The next OnProgress clears it, so a later expiry
    /// can be renewed again.
    /// </summary>
    bool _renewed;

    double _position;
    /// <summary>
    /// Duration reported by the browser; once positive it takes precedence in Total.
    /// </summary>
    double _measured;
    /// <summary>
    /// Re-measured on every pointer-down and used by At.
    /// </summary>
    double _trackWidth;
    /// <summary>
    /// Non-null only during a pointer drag and holds the target in seconds; Shown prefers it over
    /// _position.
    /// </summary>
    double? _dragging;
    // Completes when the last pointer-down has measured the track and set the drag; a release that
    // comes earlier (a quick click) waits for it.
    Task _pressed = Task.CompletedTask;

    /// <summary>
    /// The message id as 32 hex digits without hyphens; it identifies this player to the browser
    /// audio functions.
    /// </summary>
    string OwnerId => MessageId.ToString("N");

    [Parameter, EditorRequired] public Guid MessageId { get; set; }
    [Parameter] public int DurationSec { get; set; }
    [Parameter] public MediaMetadataDto? Media { get; set; }

    /// <summary>Tints the controls for messages authored by the current user.</summary>
    [Parameter] public bool Mine { get; set; }

    [CascadingParameter] public MediaTicketCache? Tickets { get; set; }

    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] ILogger<VoicePlayer> Log { get; set; } = default!;

    bool HasUsableStoredWaveform
    {
        get
        {
            var stored = Media?.Waveform;
            // An all-zero waveform counts as unusable, so such messages fall back to analysis.
            return stored is { Count: > 0 } && stored.Any(static amplitude => amplitude > 0);
        }
    }

    /// <summary>
    /// For example, with no usable waveform a Total of 90 qualifies, while 300 or 0 does not.
    /// </summary>
    bool CanAnalyzeLegacyWaveform => !HasUsableStoredWaveform && Total is > 0 and <= LegacyAnalysisLimitSeconds;

    /// <summary>
    /// Any non-empty stored waveform, even all zeros, is densified to TargetBars. Otherwise a
    /// zero-filled array renders as minimum-height placeholder bars.
    /// </summary>
    IReadOnlyList<int> Bars => _bars ??= Media?.Waveform is { Count: > 0 } stored
        ? Messenger.Contracts.Waveform.Densify(stored, Messenger.Contracts.Waveform.TargetBars)
        : new int[Messenger.Contracts.Waveform.TargetBars];

    string TrackTitle => HasUsableStoredWaveform || _waveformAvailable
        ? "Перемотка голосового сообщения"
        : CanAnalyzeLegacyWaveform
            ? _waveformLoading ? "Анализируем форму старого голосового сообщения" : "Форма старого сообщения будет восстановлена из аудиофайла"
            : "Форма длинного старого сообщения не сохранена";

    /// <summary>
    /// Priority: the browser-measured duration, then the metadata duration if positive, then the
    /// DurationSec parameter.
    /// </summary>
    double Total => _measured > 0 ? _measured : (Media?.DurationSec is > 0 and var seconds ? seconds : DurationSec);

    double Shown => _dragging ?? _position;

    /// <summary>
    /// Example: Shown 15 of Total 60 with 48 bars gives 0.25*48 = 12 played bars. Math.Round rounds
    /// midpoints to even.
    /// </summary>
    int PlayedBars => Total > 0 ? (int)Math.Round(Math.Clamp(Shown / Total, 0, 1) * Bars.Count) : 0;

    string PlayLabel => _playing ? "Пауза" : "Воспроизвести голосовое сообщение";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // Reads the speed once after the first render. The component may be disposed while this
        // interop call is pending, hence the check.
        var backendSpeed = await Call<double?>("tgAudio.getSpeed");
        if (_disposed)
            return;
        var normalizedSpeed = PlaybackSpeed.Normalize(backendSpeed);
        // The tolerance skips a re-render for floating-point noise.
        if (Math.Abs(normalizedSpeed - _speed) > 0.001)
        {
            _speed = normalizedSpeed;
            StateHasChanged();
        }

        // Only short legacy messages register the visibility observer; _track is valid only after
        // the first render.
        if (CanAnalyzeLegacyWaveform)
        {
            _ref ??= DotNetObjectReference.Create(this);
            // The browser reports when the waveform becomes visible; the observer is removed on dispose.
            await CallVoid("tgWaveform.observe", _track, _ref);
        }
    }

    /// <summary>
    /// _disposed is set first so callbacks and pending awaits that resume during teardown return
    /// early. Cancelling before the interop calls aborts in-flight fetches.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        await _lifetime.CancelAsync();
        await CallVoid("tgWaveform.unobserve", _track);
        await CallVoid("tgAudio.release", OwnerId);
        _ref?.Dispose();
        _ref = null;
        // The source is disposed last, after everything using its token has been cancelled.
        _lifetime.Dispose();
    }

    /// <summary>
    /// Maps amplitude 0–100 to 12–100% height, clamping out-of-range input. For example, 50 gives
    /// 12 + 0.5*88 = 56.
    /// </summary>
    static double Height(int amplitude) =>
        MinBarHeight + (Math.Clamp(amplitude, 0, 100) / 100d) * (100 - MinBarHeight);

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator; for example, amplitude 25 gives
    /// "height:34%".
    /// </summary>
    static string BarStyle(int amplitude) =>
        FormattableString.Invariant($"height:{Height(amplitude):0.#}%");

    /// <summary>Called when the player enters the visible timeline region.</summary>
    [JSInvokable]
    public Task OnWaveformVisible() => EnsureWaveformAsync();

    /// <summary>
    /// The guard keeps analysis to one run at a time and skips it after success. StartAsync passes
    /// its URL as knownUrl to avoid fetching a second ticket.
    /// </summary>
    async Task EnsureWaveformAsync(string? knownUrl = null)
    {
        if (_disposed || _waveformLoading || _waveformAvailable || !CanAnalyzeLegacyWaveform || Tickets is null)
            return;

        _waveformLoading = true;
        try
        {
            var token = _lifetime.Token;
            var url = knownUrl ?? await Tickets.OriginalAsync(MessageId, token);
            if (_disposed || token.IsCancellationRequested || url is null)
                return;

            // The browser decodes the audio and returns raw amplitudes, which Downsample reduces
            // to TargetBars integers. A null or empty result leaves the placeholder and
            // _waveformAvailable false, so a later visibility event or playback can retry.
            var raw = await Call<double[]?>("tgWaveform.analyze", OwnerId, url, Messenger.Contracts.Waveform.TargetBars);
            if (_disposed || token.IsCancellationRequested || raw is not { Length: > 0 })
                return;

            _bars = Messenger.Contracts.Waveform.Downsample(raw, Messenger.Contracts.Waveform.TargetBars);
            _waveformAvailable = true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // Clearing the flag allows a retry after failure; InvokeAsync re-renders on the
            // renderer's context because this may run from a JS callback.
            _waveformLoading = false;
            if (!_disposed)
                await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Pausing does not clear _playing here; the browser's OnPaused callback does.
    /// </summary>
    async Task Toggle()
    {
        if (_disposed || _loading)
            return;

        if (_playing)
        {
            await CallVoid("tgAudio.pause");
            return;
        }

        // Only the current owner of the shared audio element resumes its loaded source;
        // otherwise playback starts anew from this player's own position.
        if (await Call<bool>("tgAudio.isOwner", OwnerId))
        {
            // If resume reports false, execution falls through to a fresh start from _position.
            _playing = await Call<bool>("tgAudio.resume", OwnerId);
            if (_playing)
                return;
        }

        await StartAsync(_position);
    }

    /// <summary>
    /// Obtains a fresh signed URL for the decrypted original and hands it to the browser element.
    /// </summary>
    async Task StartAsync(double from)
    {
        if (_disposed || Tickets is null)
            return;

        var token = _lifetime.Token;
        _loading = true;
        _failed = false;
        // Shows the spinner and disables the play button before the ticket fetch.
        StateHasChanged();
        try
        {
            var url = await Tickets.OriginalAsync(MessageId, token);
            if (_disposed || token.IsCancellationRequested)
                return;
            if (url is null)
            {
                _failed = true;
                return;
            }

            // Fire-and-forget analysis reusing this URL; EnsureWaveformAsync's own guards decide
            // whether it runs.
            _ = EnsureWaveformAsync(url);

            _ref ??= DotNetObjectReference.Create(this);
            var started = await Call<bool>("tgAudio.play", OwnerId, _ref, url);
            // If the component went away during the play call, the element is released so it does
            // not keep playing for a gone player.
            if (_disposed || token.IsCancellationRequested)
            {
                await CallVoid("tgAudio.release", OwnerId);
                return;
            }
            _playing = started;
            if (!_playing)
                return;
            // Seeks only after playback actually started; a start from 0 needs no seek.
            if (from > 0)
                await CallVoid("tgAudio.seek", OwnerId, from);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
            // Any other failure leaves the player in the error state.
            if (!_disposed)
                _failed = true;
        }
        finally
        {
            _loading = false;
            if (!_disposed)
                StateHasChanged();
        }
    }

    async Task CycleSpeed()
    {
        // The browser's answer, normalized, wins over the locally cycled value; a null reply keeps
        // the local value.
        _speed = PlaybackSpeed.Next(_speed);
        var backendSpeed = await Call<double?>("tgAudio.setSpeed", _speed);
        _speed = PlaybackSpeed.Normalize(backendSpeed ?? _speed);
    }

    async Task OnPointerDown(PointerEventArgs e)
    {
        // The pending task is published before the interop awaits, so a pointer-up arriving during
        // measurement waits for the drag to be set.
        var pressed = new TaskCompletionSource();
        _pressed = pressed.Task;
        _trackWidth = await Call<double>("tgMedia.elementWidth", _track);
        await CallVoid("tgMedia.capturePointer", _track, e.PointerId);
        _dragging = At(e.OffsetX);
        pressed.SetResult();
        StateHasChanged();
    }

    void OnPointerMove(PointerEventArgs e)
    {
        // Moves before a press has set the drag are ignored.
        if (_dragging is null)
            return;
        _dragging = At(e.OffsetX);
        StateHasChanged();
    }

    async Task OnPointerUp(PointerEventArgs e)
    {
        await _pressed;
        if (_dragging is not { } target)
            return;

        // Cleared before seeking so that OnProgress updates move the indicator again.
        _dragging = null;
        await CallVoid("tgMedia.releasePointer", _track, e.PointerId);
        await SeekAsync(target);
    }

    /// <summary>Keyboard reaches the waveform like a native slider: arrows step, Home/End jump.</summary>
    async Task OnKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowLeft":
                await SeekAsync(_position - KeyboardStepSeconds);
                break;
            case "ArrowRight":
                await SeekAsync(_position + KeyboardStepSeconds);
                break;
            case "Home":
                await SeekAsync(0);
                break;
            case "End":
                await SeekAsync(Total);
                break;
            case "Enter" or " ":
                await Toggle();
                break;
        }
    }

    async Task SeekAsync(double seconds)
    {
        // Example: with Total 40, ArrowRight from 37 gives 40 and ArrowLeft from 3 gives 0.
        var target = Math.Clamp(seconds, 0, Total);
        // Set before the ownership check so a non-owner start and the next render both use the new
        // position.
        _position = target;
        if (await Call<bool>("tgAudio.isOwner", OwnerId))
        {
            await CallVoid("tgAudio.seek", OwnerId, target);
            StateHasChanged();
            return;
        }

        // Not the current owner of the audio element: start playback from the requested position.
        await StartAsync(target);
    }

    /// <summary>
    /// Example: width 200, offset 50 and Total 60 give 15 s. An unmeasured width of 0 gives 0.
    /// </summary>
    double At(double offsetX) => _trackWidth > 0 ? Math.Clamp(offsetX / _trackWidth, 0, 1) * Total : 0;

    /// <summary>Driven by the element's own events, so progress survives re-render and is never guessed.</summary>
    [JSInvokable]
    public Task OnProgress(double position, double duration, bool playing)
    {
        if (_disposed)
            return Task.CompletedTask;

        // A pointer drag owns the indicator until it is released, otherwise playback yanks it back.
        if (_dragging is null)
            _position = position;
        // A non-positive duration, meaning not yet known, keeps the previous measurement.
        if (duration > 0)
            _measured = duration;

        _playing = playing;
        // Progress proves the URL works, so any error is cleared and a future renewal is allowed.
        _failed = false;
        _renewed = false;
        return InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public Task OnPaused()
    {
        if (_disposed)
            return Task.CompletedTask;
        _playing = false;
        return InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public Task OnEnded()
    {
        if (_disposed)
            return Task.CompletedTask;
        _playing = false;
        // Resets to the start so the next toggle plays from the beginning.
        _position = 0;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A rejected media URL is usually an expired signature. One renewal, from the position reached,
    /// recovers that case; a second rejection is a genuine failure and ends the attempt.
    /// </summary>
    [JSInvokable]
    public Task OnFailed()
    {
        if (_disposed)
            return Task.CompletedTask;

        _playing = false;
        _loading = false;
        // Fails outright if already renewed, if no progress was ever made (position 0), or if
        // there is no ticket cache.
        if (_renewed || _position <= 0 || Tickets is null)
        {
            _failed = true;
            return InvokeAsync(StateHasChanged);
        }

        _renewed = true;
        // Forgetting the cached ticket makes StartAsync fetch a fresh URL; it then resumes from
        // _position.
        Tickets.Forget(MessageId);
        return InvokeAsync(() => StartAsync(_position));
    }

    /// <summary>
    /// Both wrappers route interop through JsCall with this component's logger.
    /// </summary>
    Task CallVoid(string identifier, params object?[] args) => JsCall.VoidAsync(JS, Log, identifier, args);

    Task<T> Call<T>(string identifier, params object?[] args) => JsCall.Async<T>(JS, Log, identifier, args);

    /// <summary>
    /// Sequence numbers are fixed per source position; the bar loop reuses 34–36 on every
    /// iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Null concatenates as empty, so a plain player gets "voice  " plus spaces.
        builder.AddAttribute(1, "class", "voice " + (Mine ? "mine" : null) + " " + (_failed ? "failed" : null));
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "voice-btn");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        // Disabled while loading, which blocks a second concurrent StartAsync.
        builder.AddAttribute(6, "disabled", _loading);
        builder.AddAttribute(7, "title", PlayLabel);
        builder.AddAttribute(8, "aria-label", PlayLabel);
        if (_loading)
        {
            TypeInference.CreateMudProgressCircular(builder, 9, 10, true, 11, MudBlazor.Size.Small);
        }
        else
        {
            // The icon path switches on _playing.
            TypeInference.CreateMudIcon(builder, 12, 13, _playing ? "<path d=\"M8 19c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2s-2 .9-2 2v10c0 1.1.9 2 2 2zm6-12v10c0 1.1.9 2 2 2s2-.9 2-2V7c0-1.1-.9-2-2-2s-2 .9-2 2z\"/>" : "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n    ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "voice-body");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "wave");
        builder.AddAttribute(20, "role", "slider");
        builder.AddAttribute(21, "tabindex", "0");
        builder.AddAttribute(22, "aria-label", "Перемотка голосового сообщения");
        builder.AddAttribute(23, "title", TrackTitle);
        builder.AddAttribute(24, "aria-valuemin", "0");
        // The slider's ARIA values are whole seconds.
        builder.AddAttribute(25, "aria-valuemax", (int)Math.Round(Total));
        builder.AddAttribute(26, "aria-valuenow", (int)Math.Round(Shown));
        builder.AddAttribute(27, "aria-valuetext", MessagePresentation.Clock(Shown));
        builder.AddAttribute(28, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDown));
        builder.AddAttribute(29, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerMove));
        builder.AddAttribute(30, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        // A cancelled pointer is handled like a release, so the drag still seeks and releases
        // capture.
        builder.AddAttribute(31, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
        builder.AddAttribute(32, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // The captured reference feeds every track interop call: width, pointer capture and the
        // observer.
        builder.AddElementReferenceCapture(33, (value) => {
            _track = value;
        }
        );
        for (var i = 0; i < Bars.Count; i++)
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "bar " + (i < PlayedBars ? "played" : null));
            builder.AddAttribute(36, "style", BarStyle(Bars[i]));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n\r\n        ");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "voice-footer");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "voice-time");
        // The footer shows the error text first, else elapsed / total once position is positive,
        // else the total alone.
        if (_failed)
        {
            builder.AddMarkupContent(42, "<span class=\"voice-error\">не удалось воспроизвести</span>");
        }
        else if (Shown > 0)
        {
            builder.AddContent(43, MessagePresentation.Clock(Shown));
            builder.AddContent(44, " / ");
            builder.AddContent(45, MessagePresentation.Clock(Total));
        }
        else
        {
            builder.AddContent(46, MessagePresentation.Clock(Total));
        }
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n\r\n            ");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", "voice-speed");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CycleSpeed));
        builder.AddAttribute(52, "title", "Скорость воспроизведения");
        builder.AddAttribute(53, "aria-label", "Скорость воспроизведения, " + PlaybackSpeed.Label(_speed));
        builder.AddContent(54, PlaybackSpeed.Label(_speed));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Helpers that open MudBlazor components and set their parameters for BuildRenderTree.
    /// </summary>
    private static class TypeInference
    {
        public static void CreateMudProgressCircular(RenderTreeBuilder builder, int seq, int indeterminateSeq, bool indeterminate, int sizeSeq, MudBlazor.Size size)
        {
            builder.OpenComponent<global::MudBlazor.MudProgressCircular>(seq);
            builder.AddComponentParameter(indeterminateSeq, "Indeterminate", indeterminate);
            builder.AddComponentParameter(sizeSeq, "Size", size);
            builder.CloseComponent();
        }
        public static void CreateMudIcon(RenderTreeBuilder builder, int seq, int iconSeq, string icon)
        {
            builder.OpenComponent<global::MudBlazor.MudIcon>(seq);
            builder.AddComponentParameter(iconSeq, "Icon", icon);
            builder.CloseComponent();
        }
    }
}
