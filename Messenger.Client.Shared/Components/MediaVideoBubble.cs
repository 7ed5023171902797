using System;
using System.Threading;
using System.Threading.Tasks;
using Messenger.Client.Shared.Chat;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// A video as its poster and length - never an autoplaying <c>&lt;video&gt;</c>.
/// Eight concurrent bubbles would each spin a decoder, fight the UI thread and burn the
/// battery everyone in a busy chat is counting on. Playback is a press.
/// </summary>
public class MediaVideoBubble : ComponentBase, IDisposable
{
    /// <summary>
    /// Probed once per MIME type this session rather than once per message: a conversation
    /// full of clips from one device would otherwise ask the same question a dozen times.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, bool> PlaybackSupport = new();

    /// <summary>
    /// The same size as an image bubble's thumbnail: a poster is the only thing anyone
    /// sees until they press play.
    /// </summary>
    private const int PosterSize = 800;

    private const string UnplayableIcon =
        "<path d=\"M18 4l1.82 3.64c.08.16-.04.36-.22.36h-1.98c-.38 0-.73-.21-.89-.55L15 4h-2l1.82 3.64c.08.16-.04.36-.22.36h-1.98c-.38 0-.73-.21-.89-.55L10 4H8l1.82 3.64c.08.16-.04.36-.22.36H7.62c-.38 0-.73-.21-.9-.55L5 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V5c0-.55-.45-1-1-1h-3z\"/>";

    private const string DownloadIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 9H15V4c0-.55-.45-1-1-1h-4c-.55 0-1 .45-1 1v5H7.41c-.89 0-1.34 1.08-.71 1.71l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.63-.63.19-1.71-.7-1.71zM5 19c0 .55.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1H6c-.55 0-1 .45-1 1z\"/>";

    private const string PlayIcon =
        "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>";

    private CancellationTokenSource? _lifetime;

    private Guid _requested;
    private string? _poster;
    /// <summary>
    /// Null while the format probe runs, true for the poster player, false to offer the download
    /// instead.
    /// </summary>
    private bool? _playable;

    /// <summary>
    /// The bubble's declared share. Unlike a photograph a clip rarely ships its geometry,
    /// so an unknown one keeps the conventional 16:9.
    /// </summary>
    private string BoxStyle
    {
        get
        {
            // A null Media also takes the 16/9 default, because the pattern below fails on null.
            var m = Message.Media;
            // `0` is a legal server value ("kind known, size not") - the same guard a
            // missing height gets, or the box would collapse to zero width.
            if (m is not { Width: > 0, Height: > 0 })
            {
                return "--media-ratio:16/9";
            }

            // A 1920×1080 clip yields "--media-ratio:1920/1080".
            return $"--media-ratio:{m.Width}/{m.Height}";
        }
    }

    /// <summary>
    /// The clip's length in seconds, or <c>null</c> when it is unknown.
    /// </summary>
    private double? Duration
    {
        get
        {
            // `> 0` is a decision, not an accident: `0` would stamp a "0:00" badge.
            return Message.Media?.DurationSec is > 0 and var seconds ? seconds : null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only a definite false shows the download row. Null means the probe is still pending, and
        // the player is drawn meanwhile.
        if (_playable == false)
        {
            RenderUnplayable(builder);
            return;
        }

        RenderPlayer(builder);
    }

    private void RenderUnplayable(RenderTreeBuilder builder)
    {
        // This branch uses sequence numbers 0–20 and RenderPlayer uses 30–50. Switching between
        // them is therefore diffed as a replaced element, not a patched one.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "media-unplayable");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "unplayable-icon");
        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, nameof(MudIcon.Icon), UnplayableIcon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "unplayable-copy");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "unplayable-name");
        // AddContent encodes text, so a file name is shown literally rather than parsed as markup.
        // A missing name reads "Видео".
        builder.AddContent(10, Message.FileName ?? "Видео");
        builder.CloseElement();
        builder.AddMarkupContent(11, "<span class=\"unplayable-hint\">Формат не поддерживается этим браузером</span>");
        builder.CloseElement();

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "unplayable-action");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDownload.InvokeAsync(Message)));
        builder.AddAttribute(16, "title", "Скачать видео");
        builder.AddAttribute(17, "aria-label", "Скачать видео");
        builder.OpenComponent<MudIcon>(18);
        builder.AddComponentParameter(19, nameof(MudIcon.Icon), DownloadIcon);
        builder.AddComponentParameter(20, nameof(MudIcon.Size), Size.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderPlayer(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", "media-video");
        builder.AddAttribute(33, "style", BoxStyle);
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(Message)));
        builder.AddAttribute(35, "title", "Открыть видео");
        builder.AddAttribute(36, "aria-label", "Открыть видео");

        if (_poster is not null)
        {
            builder.OpenElement(37, "img");
            builder.AddAttribute(38, "src", _poster);
            // An empty alt marks the poster as decorative. The button's aria-label already names
            // the action.
            builder.AddAttribute(39, "alt", "");
            builder.AddAttribute(40, "loading", "lazy");
            builder.AddAttribute(41, "decoding", "async");
            builder.AddAttribute(42, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, OnPosterMissing));
            builder.CloseElement();
        }

        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "play-badge");
        builder.AddAttribute(45, "aria-hidden", "true");
        builder.OpenComponent<MudIcon>(46);
        builder.AddComponentParameter(47, nameof(MudIcon.Icon), PlayIcon);
        builder.CloseComponent();
        builder.CloseElement();

        if (Duration is { } seconds)
        {
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "duration-badge");
            builder.AddContent(50, MessagePresentation.Clock(seconds));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A matching Id repeats neither the probe nor the poster fetch.
        if (_requested == Message.Id)
        {
            return;
        }

        var requested = _requested = Message.Id;
        _poster = null;
        _playable = null;

        // A transported format nobody can display is named for the download it is,
        // before a poster request that can only ever fail.
        var canPlay = await CanPlayAsync();
        // A bubble given another message while the probe waited keeps that message's own answer.
        if (_requested != requested)
        {
            return;
        }
        _playable = canPlay;

        if (canPlay)
        {
            await LoadPosterAsync();
        }
    }

    /// <summary>
    /// Whether this browser can decode what was sent - never whether the message carries a
    /// <c>video/*</c> label. Unknown resolves to <c>true</c> and is not remembered: the
    /// platform's own player adjudicates then.
    /// </summary>
    private async Task<bool> CanPlayAsync()
    {
        // Dictionary keys cannot be null, so every message without a content type shares the
        // empty-string entry.
        var asked = Message.ContentType ?? string.Empty;

        // The cache is static and shared by every bubble, hence the lock. It is released before
        // the JS call because C# allows no await inside a lock.
        lock (PlaybackSupport)
        {
            if (PlaybackSupport.TryGetValue(asked, out var known))
            {
                return known;
            }
        }

        // Lookup and store take separate locks, so bubbles mounting together can each probe the
        // same type. Their answers simply overwrite one another.
        var answer = await JsCall.Async<bool?>(JS, Log, "tgMedia.canPlay",
            Message.ContentType);

        if (answer is not { } resolved)
        {
            // Left uncached, so the next message of this type probes again.
            return true;
        }

        lock (PlaybackSupport)
        {
            PlaybackSupport[asked] = resolved;
        }

        return resolved;
    }

    /// <summary>
    /// Cancels an in-flight poster fetch so its late result is dropped. Clearing the field makes a
    /// second call a no-op.
    /// </summary>
    public void Dispose()
    {
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
    }

    /// <summary>
    /// The poster arrived but could not be decoded; the bubble falls back to the bare
    /// play badge.
    /// </summary>
    private void OnPosterMissing()
    {
        // Clearing _poster removes the img, so its onerror cannot fire again.
        _poster = null;
        StateHasChanged();
    }

    private async Task LoadPosterAsync()
    {
        if (Tickets is null)
        {
            return;
        }

        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = new CancellationTokenSource();
        var token = _lifetime.Token;

        try
        {
            var poster = await Tickets.ThumbnailAsync(Message.Id, PosterSize, "scale", token);

            // A poster arriving after the message changed or the bubble was disposed belongs to
            // another document and is discarded.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _poster = poster;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            // A failed poster fetch leaves the bubble playable, showing the bare play badge.
            _poster = null;
        }

        StateHasChanged();
    }

    [Parameter, EditorRequired]
    public MessageDto Message { get; set; } = null!;

    [Parameter]
    public EventCallback<MessageDto> OnOpen { get; set; }

    /// <summary>
    /// The recovery for a clip this browser cannot decode: it is offered as a download.
    /// </summary>
    [Parameter]
    public EventCallback<MessageDto> OnDownload { get; set; }

    [CascadingParameter]
    public MediaTicketCache? Tickets { get; set; }

    [Inject] private ILogger<MediaVideoBubble> Log { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;
}
