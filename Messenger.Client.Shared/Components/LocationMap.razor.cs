using System.Globalization;
using System.Linq;
using System.Net.Http;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// An OpenStreetMap tile view centred on one point. Pan and zoom, where enabled, happen on the
/// client only.
/// </summary>
public partial class LocationMap : ComponentBase, IAsyncDisposable
{
    private const string TilePath = "tiles";
    internal const int MinZoom = 2, MaxZoom = 19;
    private const int TileSize = 256;
    private const double MaxPanPx = 600;
    private const double AssumedSize = 320;

    [Parameter] public double Latitude { get; set; }
    [Parameter] public double Longitude { get; set; }
    [Parameter] public int Zoom { get; set; } = 15;
    [Parameter] public double AccuracyM { get; set; }
    [Parameter] public EventCallback<int> ZoomChanged { get; set; }
    [Parameter] public bool Live { get; set; }
    [Parameter] public bool Interactive { get; set; }
    /// <summary>
    /// Whether the rider can pan the map (drag or touch) and zoom it (wheel, or pinch on
    /// touch). Zooming also needs <see cref="ZoomChanged"/>, because the zoom level has no home of
    /// its own, so it is re-rendered from the zoom the page passes back in.
    /// </summary>
    [Parameter] public bool Pannable { get; set; }
    [Parameter] public string? Class { get; set; }
    /// <summary>Interactive map opens an in-app location screen, not the OS maps app.</summary>
    [Parameter] public EventCallback OnOpen { get; set; }

    /// <summary>The rendered size of the map element, as reported by the browser.</summary>
    internal sealed record ElementSize(double Width, double Height);
    private DotNetObjectReference<LocationMap>? _self;
    private ElementReference _root;
    private double _width = AssumedSize, _height = AssumedSize;
    private bool _dragging;
    private bool _parametersInitialized;
    private double _panX, _panY, _pointerX, _pointerY;
    private double _lastLatitude, _lastLongitude;
    private int _lastZoom;
    private double _pinchDistance;
    private readonly Dictionary<long, (double X, double Y)> _touches = [];

    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private bool Zoomable => Pannable && ZoomChanged.HasDelegate;

    private IReadOnlyList<MapTile> Tiles => BuildTiles(Latitude, Longitude, Zoom, Http.BaseAddress, _width, _height, _panX, _panY);

    private double AccuracyDiameterPx
    {
        get
        {
            if (!double.IsFinite(AccuracyM) || AccuracyM <= 0) return 0;
            var latitude = Math.Clamp(Latitude, -85.05112878, 85.05112878);
            // Metres per tile pixel at the equator at zoom 0, scaled by latitude. At zoom 15 on
            // the equator this is about 4.78 m/px.
            var metersPerTilePixel = 156543.03392 * Math.Cos(latitude * Math.PI / 180)
                / Math.Pow(2, Math.Clamp(Zoom, MinZoom, MaxZoom));
            // The accuracy is a radius, so the circle's diameter is twice it. At 4.78 m/px, 50 m
            // gives about 21 px, which is raised to 30. The 0.01 floor prevents division by zero.
            return Math.Clamp(AccuracyM * 2 / Math.Max(metersPerTilePixel, 0.01), 30, 220);
        }
    }

    private string AccuracyStyle => $"width:{Css(AccuracyDiameterPx)}px;height:{Css(AccuracyDiameterPx)}px";

    private string PanStyle => $"transform:translate3d({Css(_panX)}px,{Css(_panY)}px,0)";

    /// <summary>Called by the script when the element resizes.</summary>
    [JSInvokable]
    public void OnSizeChanged(double width, double height)
    {
        // Sub-pixel changes are ignored, so an unchanged size does not trigger another render.
        if (Math.Abs(width - _width) < 1 && Math.Abs(height - _height) < 1) return;
        _width = width;
        _height = height;
        StateHasChanged();
    }

    protected override void OnParametersSet()
    {
        var zoom = Math.Clamp(Zoom, MinZoom, MaxZoom);
        // Changed coordinates can arrive while someone is already looking at the map. A pan is
        // an offset taken from the pixel the old point sat under, so carrying it across a jump
        // would leave that old point under the middle of the new view.
        if (!_parametersInitialized || zoom != _lastZoom || Latitude != _lastLatitude || Longitude != _lastLongitude)
        {
            ResetPan();
            _parametersInitialized = true;
            _lastZoom = zoom;
            _lastLatitude = Latitude;
            _lastLongitude = Longitude;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Size observation is registered once, on the first render only.
        if (!firstRender) return;
        _self = DotNetObjectReference.Create(this);
        try
        {
            var size = await JS.InvokeAsync<ElementSize?>("messengerObserveSize", _root, _self);
            if (size is not null) OnSizeChanged(size.Width, size.Height);
        }
        catch (Exception e) when (JsCall.IsGone(e))
        {
            // Leaving the page is not a failure; the map keeps its assumed size.
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { await JS.InvokeVoidAsync("messengerUnobserveSize", _root); }
        catch (Exception e) when (JsCall.IsGone(e)) { }
        _self?.Dispose();
    }

    // While the map is pannable, pointerdown has its default prevented, which stops the
    // compatibility mouse events that would otherwise follow a touch.
    private void BeginPan(PointerEventArgs args)
    {
        if (!Pannable) return;
        if (args.PointerType == "touch")
        {
            _touches[args.PointerId] = (args.ClientX, args.ClientY);
            // A second finger turns a drag into a pinch. After that, no finger pans until it is
            // lifted and put down again.
            if (_touches.Count == 2)
            {
                _dragging = false;
                _pinchDistance = TouchDistance();
                return;
            }
            // A third or later finger is tracked but starts nothing.
            if (_touches.Count > 2) return;
        }
        else if (args.Button != 0) return;
        _dragging = true;
        _pointerX = args.ClientX;
        _pointerY = args.ClientY;
    }

    private async Task MovePan(PointerEventArgs args)
    {
        if (args.PointerType == "touch" && _touches.ContainsKey(args.PointerId))
        {
            _touches[args.PointerId] = (args.ClientX, args.ClientY);
            // While exactly two fingers are down, movement zooms instead of panning.
            if (_touches.Count == 2) { await Pinch(); return; }
        }
        if (!_dragging) return;
        var deltaX = args.ClientX - _pointerX;
        var deltaY = args.ClientY - _pointerY;
        _pointerX = args.ClientX;
        _pointerY = args.ClientY;
        // Clamped so the view cannot be dragged arbitrarily far from the marked point.
        _panX = Math.Clamp(_panX + deltaX, -MaxPanPx, MaxPanPx);
        _panY = Math.Clamp(_panY + deltaY, -MaxPanPx, MaxPanPx);
    }

    private void EndPan(PointerEventArgs args)
    {
        _dragging = false;
        _touches.Remove(args.PointerId);
        // Once fewer than two fingers remain, the pinch has no reference distance, so Pinch
        // ignores movement until a new pair forms.
        if (_touches.Count < 2) _pinchDistance = 0;
    }

    /// <remarks>Every wheel event moves one zoom step, whatever the size of its delta.</remarks>
    private Task OnWheel(WheelEventArgs args) => Zoomable && args.DeltaY != 0
        ? SetZoom(Zoom + (args.DeltaY < 0 ? 1 : -1))
        : Task.CompletedTask;

    // A step is taken once the fingers' distance has doubled or halved; the reference distance
    // is then reset, so a pinch that keeps going takes the next step from where it now is.
    private async Task Pinch()
    {
        var distance = TouchDistance();
        if (_pinchDistance <= 0 || distance <= 0) return;
        var scale = distance / _pinchDistance;
        // The scale must reach 2 or 0.5 before a step is taken. From 100 px, a distance of 199 px
        // does nothing, while 200 px zooms in and becomes the new reference.
        if (scale is > 0.5 and < 2) return;
        _pinchDistance = distance;
        await SetZoom(Zoom + (scale >= 2 ? 1 : -1));
    }

    private double TouchDistance()
    {
        if (_touches.Count < 2) return 0;
        // The distance between the first two tracked touches.
        var pair = _touches.Values.Take(2).ToArray();
        return Math.Sqrt(Math.Pow(pair[0].X - pair[1].X, 2) + Math.Pow(pair[0].Y - pair[1].Y, 2));
    }

    /// <remarks>A clamped step that lands back where the zoom already is is not a step, and neither
    /// the callback nor the pan is touched for one.</remarks>
    private async Task SetZoom(int zoom)
    {
        var clamped = Math.Clamp(zoom, MinZoom, MaxZoom);
        if (clamped == Zoom) return;
        // The pan is reset before the page receives the new zoom, because the page renders the
        // zoom it passes back.
        ResetPan();
        await ZoomChanged.InvokeAsync(clamped);
    }

    /// <remarks>A zoom is re-rendered by the page from the current position, so carrying a pan across one
    /// would leave a pixel offset measured at one zoom under a different tile grid.</remarks>
    private void ResetPan() { _dragging = false; _panX = 0; _panY = 0; }

    private Task Open() => OnOpen.HasDelegate ? OnOpen.InvokeAsync() : Task.CompletedTask;

    /// <remarks>
    /// The tile grid covers the element's measured box, falling back to 320 pixels wide and high
    /// before the first measurement, and reaches further on the side a pan has exposed.
    /// </remarks>
    internal static IReadOnlyList<MapTile> BuildTiles(
        double latitude, double longitude, int zoom, Uri? apiBase = null,
        double width = AssumedSize, double height = AssumedSize,
        double panX = 0, double panY = 0)
    {
        // Non-finite coordinates fall back to 0 instead of breaking the tile maths.
        latitude = Math.Clamp(double.IsFinite(latitude) ? latitude : 0, -85.05112878, 85.05112878);
        longitude = Math.Clamp(double.IsFinite(longitude) ? longitude : 0, -180, 180);
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        var count = 1 << zoom;
        var x = (longitude + 180) / 360 * count * TileSize;
        var latitudeRad = latitude * Math.PI / 180;
        // Web Mercator row position in world pixels. The latitude clamp keeps the tangent finite
        // and y inside 0 to count × 256; at latitude 0 and zoom 15, y is 4194304, the middle of
        // the 8388608-pixel world.
        var y = (1 - Math.Log(Math.Tan(latitudeRad) + 1 / Math.Cos(latitudeRad)) / Math.PI) / 2 * count * TileSize;
        var tileX = (int)Math.Floor(x / TileSize);
        var tileY = (int)Math.Floor(y / TileSize);
        var (left, right) = Reach(width, panX);
        var (top, bottom) = Reach(height, panY);
        var tiles = new List<MapTile>((right - left + 1) * (bottom - top + 1));
        for (var ty = tileY + top; ty <= tileY + bottom; ty++)
        {
            for (var tx = tileX + left; tx <= tileX + right; tx++)
            {
                // Rows past the poles do not wrap, so they are left out, and the list can hold
                // fewer tiles than its capacity.
                if (ty < 0 || ty >= count) continue;
                // Columns wrap across the antimeridian. With count 4, tx = -1 maps to (-1 % 4 + 4)
                // % 4 = 3.
                var wrappedX = (tx % count + count) % count;
                // Offsets are measured from the point itself, and the style adds them to 50%, so
                // the point sits at the element's centre.
                var offsetX = tx * TileSize - x;
                var offsetY = ty * TileSize - y;
                var path = $"{TilePath}/{zoom}/{wrappedX}/{ty}.png";
                // Root-relative without an API base address, otherwise absolute against it.
                tiles.Add(new MapTile(apiBase is null ? "/" + path : new Uri(apiBase, path).ToString(),
                    $"left:calc(50% + {Css(offsetX)}px);top:calc(50% + {Css(offsetY)}px)"));
            }
        }
        return tiles;
    }

    /// <remarks>
    /// How far the tile grid must reach on each side of its centre tile, in tiles. Half of
    /// <paramref name="size"/> is the reach in each direction; a pan towards one side exposes
    /// more of the map on the other. Each side is rounded up and given one extra tile.
    /// </remarks>
    private static (int Low, int High) Reach(double size, double pan)
    {
        var half = Math.Max(size, 1) / 2;
        // Dragging right (positive pan) exposes map on the left, so the low side reaches further.
        // For a 320-pixel side with no pan, each side needs ceil(160/256)+1 = 2 tiles, giving 5 ×
        // 5 = 25 tiles. With a pan of 600, the low side needs ceil(760/256)+1 = 4 tiles.
        return (-Steps(half + pan), Steps(half - pan));
    }

    /// <summary>
    /// A side moved fully out of view still gets one tile, because a negative distance counts as
    /// zero.
    /// </summary>
    private static int Steps(double distance) => (int)Math.Ceiling(Math.Max(distance, 0) / TileSize) + 1;

    /// <remarks>Invariant culture, so a transform string is the same wherever it is rendered.</remarks>
    private static string Css(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    internal sealed record MapTile(string Url, string Style);
}
