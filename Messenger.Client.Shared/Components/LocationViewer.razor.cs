/*
 * Renders a modal map dialog for one shared location message, building its render tree directly
 * rather than from markup. The title, status lines and remaining-time label all come from
 * LocationPresentation, evaluated against the current UTC time on each render. While the location
 * counts as live, a 15-second timer triggers re-renders so those time-based texts refresh;
 * OnParametersSet starts or stops the timer and Dispose releases it. Zoom is held here in _zoom
 * and changed by the buttons, keyboard keys or the embedded map's ZoomChanged callback, all of
 * which go through SetZoom's clamp. On first render the root element receives focus so the
 * keyboard shortcuts work at once.
 */
using Messenger.Client.Shared.Chat;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// Dialog with a map for a shared location.
/// </summary>
public sealed class LocationViewer : ComponentBase, IDisposable
{
    /// <summary>
    /// Bounds enforced by SetZoom and used to disable each zoom button when the map reaches its end
    /// of the range.
    /// </summary>
    internal const int MinZoom = 2;
    internal const int MaxZoom = 19;

    /// <summary>
    /// Bare attribute stamped on every element built below, including those written as raw markup,
    /// so style selectors scoped to it apply.
    /// </summary>
    private const string Scope = "b-eyxczy44kt";

    /// <summary>
    /// SVG inner markup passed to MudIcon as its Icon parameter; the icon constants below are used
    /// the same way.
    /// </summary>
    private const string CopyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M15,20H5V7c0-0.55-0.45-1-1-1h0C3.45,6,3,6.45,3,7v13c0,1.1,0.9,2,2,2h10c0.55,0,1-0.45,1-1v0C16,20.45,15.55,20,15,20z M20,16V4c0-1.1-0.9-2-2-2H9C7.9,2,7,2.9,7,4v12c0,1.1,0.9,2,2,2h9C19.1,18,20,17.1,20,16z M18,16H9V4h9V16z\"/></g>";
    private const string CloseIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18.3 5.71c-.39-.39-1.02-.39-1.41 0L12 10.59 7.11 5.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41L10.59 12 5.7 16.89c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L12 13.41l4.89 4.89c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L13.41 12l4.89-4.89c.38-.38.38-1.02 0-1.4z\"/>";
    private const string ZoomInIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string ZoomOutIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13H6c-.55 0-1-.45-1-1s.45-1 1-1h12c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string LiveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18.75 3.94L4.07 10.08c-.83.35-.81 1.53.02 1.85L9.43 14c.26.1.47.31.57.57l2.06 5.33c.32.84 1.51.86 1.86.03l6.15-14.67c.33-.83-.5-1.66-1.32-1.32z\"/>";
    private const string PinIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12 2c-4.2 0-8 3.22-8 8.2 0 3.180 2.45 6.92 7.34 11.23.38.33.95.33 1.33 0C17.55 17.12 20 13.38 20 10.2 20 5.22 16.2 2 12 2zm0 10c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\" enable-background=\"new\"/></g>";

    /// <summary>
    /// Filled by the element reference capture during rendering, so it is only usable after a
    /// render has run; this is why focusing happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Current map zoom, starting at 15; it stays within MinZoom..MaxZoom because every change
    /// passes through SetZoom.
    /// </summary>
    private int _zoom = 15;
    /// <summary>
    /// Refresh timer; non-null only while the location was live at the last parameter set.
    /// </summary>
    private System.Threading.Timer? _clock;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Parameter, EditorRequired] public Contracts.LocationMessageDto Location { get; set; } = null!;

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Each of these reads the clock on every access, so successive reads within one render may use
    /// slightly different instants; IsActive is read several times per render.
    /// </summary>
    private bool IsActive => LocationPresentation.IsLive(Location, DateTimeOffset.UtcNow);
    private string Title => LocationPresentation.Title(Location, DateTimeOffset.UtcNow);
    private string Status => LocationPresentation.Status(Location, DateTimeOffset.UtcNow);
    private string Detail => LocationPresentation.Detail(Location, DateTimeOffset.UtcNow);
    private string Remaining => LocationPresentation.Remaining(Location, DateTimeOffset.UtcNow);
    private string Coordinates => LocationPresentation.Coordinates(Location);

    protected override void OnParametersSet()
    {
        // The timer is created only when none exists. Its callback runs on a thread-pool thread,
        // so InvokeAsync marshals StateHasChanged onto the renderer's context, and the returned
        // task is discarded.
        if (IsActive && _clock == null)
            _clock = new System.Threading.Timer(_ => _ = InvokeAsync(StateHasChanged), null,
                TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        else if (!IsActive && _clock != null)
        {
            // The timer stops here once a new parameter set shows the location is no longer live;
            // otherwise it stops only in Dispose.
            _clock.Dispose();
            _clock = null;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render moves focus, so the periodic 15-second re-renders do not pull
        // focus back to the root.
        if (!firstRender) return;
        // The root's tabindex of -1 lets it take focus from script. Exceptions recognised by
        // JsCall.IsGone are swallowed, and any other exception propagates.
        try { await _root.FocusAsync(); }
        catch (Exception e) when (JsCall.IsGone(e)) { }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Any key not listed below is ignored.
        switch (e.Key)
        {
            case "Escape":
                await OnClose.InvokeAsync();
                break;
            // '=' is accepted alongside '+', so the plus key works without Shift on layouts where
            // the two share a key.
            case "+" or "=":
                ZoomIn();
                break;
            case "-":
                ZoomOut();
                break;
        }
    }

    private async Task CopyCoordinates()
    {
        try
        {
            // Browser clipboard write. If it fails with a JSException, the coordinates are shown
            // in the snackbar instead so they can still be read and copied by hand; other
            // exception types propagate.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Coordinates);
            Snackbar.Add("Координаты скопированы", Severity.Info);
        }
        catch (JSException)
        {
            Snackbar.Add($"Координаты: {Coordinates}", Severity.Info);
        }
    }

    private void ZoomIn() => SetZoom(_zoom + 1);

    private void ZoomOut() => SetZoom(_zoom - 1);

    /// <summary>
    /// Example: at 19, ZoomIn asks for 20 and the clamp keeps 19, while a map callback asking for 1
    /// yields 2. No re-render is requested here, because callbacks created with this component as
    /// receiver trigger one afterwards.
    /// </summary>
    private void SetZoom(int zoom) => _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);

    /// <summary>
    /// Stops the refresh timer if one is running.
    /// </summary>
    public void Dispose() => _clock?.Dispose();

    /// <summary>
    /// Sequence numbers are fixed per source position and must stay unique and stable, because
    /// render diffing uses them to match frames between renders. The conditional block keeps its
    /// own numbers, 93 to 98, whether or not it is emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer location-viewer");
        builder.AddAttribute(2, "tabindex", "-1");
        // The key handler sits on the root, so it fires for keys pressed while focus is on the
        // root or on any element inside it.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-label", "Просмотр геопозиции");
        builder.AddAttribute(7, Scope);
        builder.AddElementReferenceCapture(8, value => _root = value);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "viewer-bar");
        builder.AddAttribute(11, Scope);

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "viewer-title");
        builder.AddAttribute(14, Scope);
        builder.AddContent(15, Title);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n        ");

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "class", "viewer-action");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCoordinates));
        // The tooltip includes the coordinate text, so the coordinates can be read without copying
        // them.
        builder.AddAttribute(21, "title", "Скопировать координаты: " + Coordinates);
        builder.AddAttribute(22, "aria-label", "Скопировать координаты");
        builder.AddAttribute(23, Scope);
        builder.OpenComponent<MudIcon>(24);
        builder.AddComponentParameter(25, "Icon", CopyIcon);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "viewer-action viewer-close");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddAttribute(31, "title", "Закрыть");
        builder.AddAttribute(32, "aria-label", "Закрыть карту");
        builder.AddAttribute(33, Scope);
        builder.OpenComponent<MudIcon>(34);
        builder.AddComponentParameter(35, "Icon", CloseIcon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n\r\n    ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "viewer-surface");
        builder.AddAttribute(39, Scope);
        builder.OpenComponent<VectorLocationMap>(40);
        builder.AddComponentParameter(41, "Latitude", Location.Latitude);
        builder.AddComponentParameter(42, "Longitude", Location.Longitude);
        builder.AddComponentParameter(43, "AccuracyM", Location.AccuracyM);
        // Zoom flows down to the map and comes back through ZoomChanged into SetZoom, so changes
        // from the map and from the buttons share one clamped value.
        builder.AddComponentParameter(44, "Zoom", _zoom);
        builder.AddComponentParameter(45, "ZoomChanged", EventCallback.Factory.Create<int>(this, SetZoom));
        builder.AddComponentParameter(46, "Live", IsActive);
        builder.AddComponentParameter(47, "Dark", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n\r\n    ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "map-controls");
        builder.AddAttribute(51, "aria-label", "Масштаб карты");
        builder.AddAttribute(52, Scope);

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
        // The buttons are disabled at the bounds, but keyboard input has no such check and relies
        // on the clamp in SetZoom.
        builder.AddAttribute(56, "disabled", _zoom >= MaxZoom);
        builder.AddAttribute(57, "title", "Приблизить");
        builder.AddAttribute(58, "aria-label", "Приблизить");
        builder.AddAttribute(59, Scope);
        builder.OpenComponent<MudIcon>(60);
        builder.AddComponentParameter(61, "Icon", ZoomInIcon);
        builder.CloseComponent();
        builder.CloseElement();
        // Raw markup bypasses AddAttribute, so the Scope attribute is concatenated into the tag by
        // hand.
        builder.AddMarkupContent(62, "\r\n        <span aria-hidden=\"true\" " + Scope + "></span>\r\n        ");

        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "type", "button");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
        builder.AddAttribute(66, "disabled", _zoom <= MinZoom);
        builder.AddAttribute(67, "title", "Отдалить");
        builder.AddAttribute(68, "aria-label", "Отдалить");
        builder.AddAttribute(69, Scope);
        builder.OpenComponent<MudIcon>(70);
        builder.AddComponentParameter(71, "Icon", ZoomOutIcon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n\r\n    ");

        builder.OpenElement(73, "section");
        builder.AddAttribute(74, "class", "location-sheet");
        builder.AddAttribute(75, Scope);

        builder.OpenElement(76, "span");
        // When the location is not live, the null concatenates as an empty string, which leaves
        // the class as "sheet-icon " with a trailing space.
        builder.AddAttribute(77, "class", "sheet-icon " + (IsActive ? "live" : null));
        builder.AddAttribute(78, "aria-hidden", "true");
        builder.AddAttribute(79, Scope);
        builder.OpenComponent<MudIcon>(80);
        builder.AddComponentParameter(81, "Icon", IsActive ? LiveIcon : PinIcon);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\r\n        ");

        builder.OpenElement(83, "span");
        builder.AddAttribute(84, "class", "sheet-copy");
        builder.AddAttribute(85, Scope);
        builder.OpenElement(86, "strong");
        builder.AddAttribute(87, Scope);
        builder.AddContent(88, Status);
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n            ");
        builder.OpenElement(90, "small");
        builder.AddAttribute(91, Scope);
        builder.AddContent(92, Detail);
        builder.CloseElement();
        builder.CloseElement();

        // The remaining-time label appears only while the location is live, and the periodic timer
        // refresh keeps it current.
        if (IsActive)
        {
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "remaining");
            builder.AddAttribute(95, "title", "Трансляция закончится через это время");
            builder.AddAttribute(96, Scope);
            builder.AddMarkupContent(97, "<i aria-hidden=\"true\" " + Scope + "></i>");
            builder.AddContent(98, Remaining);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
