using System;
using System.Threading;
using System.Threading.Tasks;
using Messenger.Client.Shared.Chat;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// A photo drawn from its edge‑rendered thumbnail, never the original: at the native
/// resolution of a phone camera every bubble would download a multi‑megabyte picture and
/// decode it at full size on the UI thread just to shrink it again. The box reserves the
/// thumbnail's own proportions up front, while it is still loading - the single most
/// effective fix for a list that jumps by hundreds of pixels as photos arrive.
/// </summary>
public class MediaImageBubble : ComponentBase, IDisposable
{
    /// <summary>
    /// 800px scaled into place, never cropped.
    /// </summary>
    private const int ThumbnailSize = 800;

    /// <summary>The picture shown in place of a photo that could not be loaded.</summary>
    private const string FallbackIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 5v6.59l-2.29-2.3c-.39-.39-1.03-.39-1.42 0L14 12.59 10.71 9.3c-.39-.39-1.02-.39-1.41 0L6 12.59 3 9.58V5c0-1.1.9-2 2-2h14c1.1 0 2 .9 2 2zm-3 6.42l3 3.01V19c0 1.1-.9 2-2 2H5c-1.1 0-2-.9-2-2v-6.58l2.29 2.29c.39.39 1.02.39 1.41 0l3.3-3.3 3.29 3.29c.39.39 1.02.39 1.41 0l3.3-3.28z\"/>";

    /// <summary>
    /// Cancels the thumbnail fetch still in flight when the bubble switches to another message or
    /// is disposed.
    /// </summary>
    private CancellationTokenSource? _lifetime;

    /// <summary>Which message the current <see cref="_url"/> belongs to.</summary>
    private Guid _requested;

    private string? _url;
    private bool _loaded;
    private bool _failed;

    /// <summary>The bubble's declared share, reserved so loading never reflows the list.</summary>
    private string BoxStyle
    {
        get
        {
            // A null Media also takes the default ratio, because the pattern below fails on null.
            var m = Message.Media;
            // `0` is a legal server value ("kind known, size not") - the same guard a
            // missing height gets, or the box would collapse to zero width.
            if (m is not { Width: > 0, Height: > 0 })
            {
                return "--media-ratio:4/3";
            }

            // A 1080×1920 portrait photo yields "--media-ratio:1080/1920".
            return $"--media-ratio:{m.Width}/{m.Height}";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", $"media-image {(_failed ? "failed" : null)} {(_loaded ? "loaded" : null)}");
        builder.AddAttribute(3, "style", BoxStyle);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddAttribute(5, "title", "Открыть фото");
        builder.AddAttribute(6, "aria-label", "Открыть фото");

        if (_failed)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "media-fallback");
            builder.OpenComponent<MudIcon>(9);
            builder.AddComponentParameter(10, nameof(MudIcon.Icon), FallbackIcon);
            builder.CloseComponent();
            builder.AddMarkupContent(11, " ");
            builder.AddMarkupContent(12, "<span>Фото недоступно</span>");
            builder.CloseElement();
        }
        else
        {
            // The skeleton stays until the img reports onload, and for good when no cache is
            // cascaded.
            if (!_loaded)
            {
                builder.AddMarkupContent(13, "<span class=\"media-skeleton\" aria-hidden=\"true\"></span>");
            }

            if (_url is not null)
            {
                builder.OpenElement(14, "img");
                builder.AddAttribute(15, "src", _url);
                builder.AddAttribute(16, "alt", "Фото");
                builder.AddAttribute(17, "loading", "lazy");
                builder.AddAttribute(18, "decoding", "async");
                builder.AddAttribute(19, "onload", EventCallback.Factory.Create<ProgressEventArgs>(this, OnLoaded));
                // A URL that arrives but fails to decode also switches to the fallback. The img is
                // then no longer rendered, so it cannot fire again.
                builder.AddAttribute(20, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, OnError));
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Bubbles are recycled while the list re-sorts; re-fetching for every render would
        // flicker the image on every selection change, so it is keyed to the document itself.
        if (_requested == Message.Id)
        {
            // A matching Id means no reload even if other fields changed. BoxStyle is still
            // recomputed from the current Message on every render.
            return;
        }

        // State is cleared before the fetch so a recycled bubble shows the skeleton, not the
        // previous message's photo, while the new thumbnail loads.
        _requested = Message.Id;
        _url = null;
        _loaded = false;
        _failed = false;

        await LoadAsync();
    }

    public void Dispose()
    {
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
    }

    private async Task LoadAsync()
    {
        // No cascading cache means a caller that never opened the hub (a preview harness)
        // keeps the loading skeleton instead of failing.
        if (Tickets is null)
        {
            return;
        }

        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = new CancellationTokenSource();
        // The token is captured here so the checks below test this fetch, not a source that a
        // later call has since stored in _lifetime.
        var token = _lifetime.Token;

        try
        {
            var url = await Tickets.ThumbnailAsync(Message.Id, ThumbnailSize,
                "scale", token);

            // The fetch can finish after the bubble moved to another message or was disposed. Its
            // URL would then overwrite the newer document's state, so it is dropped.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _url = url;
            // A null URL means there is no thumbnail to show, so the fallback replaces the
            // skeleton.
            _failed = url is null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The bubble moved on: a newer document is being fetched.
            return;
        }
        catch
        {
            // Any other failure also ends in the fallback rather than escaping from parameter
            // setting.
            _failed = true;
        }

        StateHasChanged();
    }

    [Parameter, EditorRequired]
    public MessageDto Message { get; set; } = null!;

    /// <summary>
    /// Opens the lightbox for this document; a photo whose thumbnail failed to load
    /// does not open.
    /// </summary>
    [Parameter]
    public EventCallback<MessageDto> OnOpen { get; set; }

    [CascadingParameter]
    public MediaTicketCache? Tickets { get; set; }

    private void OnLoaded()
    {
        _loaded = true;
        StateHasChanged();
    }

    private void OnError()
    {
        _failed = true;
        StateHasChanged();
    }

    private Task Open() =>
        _failed ? Task.CompletedTask : OnOpen.InvokeAsync(Message);
}
