using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.PanAndZoom;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using System;

namespace DorleLix.Modules.Shared.Components.ZoomableCanvas;

public partial class ZoomableCanvas : UserControl
{
    public const double MinZoom = 0.05;
    public const double MaxZoom = 50.0;

    /// <summary>
    /// Percent forms of MinZoom and MaxZoom (0.05 × 100 and 50 × 100).
    /// </summary>
    public static readonly decimal  MinZoomPercent = 5m;
    public static readonly decimal  MaxZoomPercent = 5000m;

    // Multiplicative factor for each Zoom In / Zoom Out step (+/-25 %).
    private const double ZoomStepRatio = 1.25;


    // Treat values closer than this as equal.
    private const double ZoomEpsilon = 0.0001;

    // Fraction of the viewport a fitted rectangle fills (leaves a small margin).
    private const double FitFillRatio = 0.92;

    // Never fit below this size so a degenerate empty bounding box cannot blow
    // the zoom up to the maximum.
    private const double MinFitSizeMm = 1.0;

    // Outline stroke width in screen pixels, independent of zoom.
    private const double OutsideStrokePx = 1.0;

    public static readonly StyledProperty<double> CanvasWidthProperty =
        AvaloniaProperty.Register<ZoomableCanvas, double>(nameof(CanvasWidth), 600.0);

    public double CanvasWidth
    {
        get => GetValue(CanvasWidthProperty);
        set => SetValue(CanvasWidthProperty, value);
    }

    public static readonly StyledProperty<double> CanvasHeightProperty =
        AvaloniaProperty.Register<ZoomableCanvas, double>(nameof(CanvasHeight), 400.0);

    public double CanvasHeight
    {
        get => GetValue(CanvasHeightProperty);
        set => SetValue(CanvasHeightProperty, value);
    }

    public static readonly StyledProperty<double> InitialZoomProperty =
        AvaloniaProperty.Register<ZoomableCanvas, double>(nameof(InitialZoom), 0.2);

    public double InitialZoom
    {
        get => GetValue(InitialZoomProperty);
        set => SetValue(InitialZoomProperty, value);
    }

    /// <summary>
    /// Declarative content for the zoom/pan canvas. Bind a MultiBinding here to
    /// combine multiple sources (e.g., geometry streams + config version).
    ///
    /// Example (XAML):
    ///   <zoom:ZoomableCanvas.CanvasContent>
    ///     <MultiBinding Converter="{StaticResource MyRenderConverter}">
    ///       <Binding Path="RedLayer.Changes" />
    ///       <Binding Path="BlackLayer.Changes" />
    ///       <Binding Path="Config.ConfigVersion" />
    ///     </MultiBinding>
    ///   </zoom:ZoomableCanvas.CanvasContent>
    /// </summary>
    public static readonly StyledProperty<object> CanvasContentProperty =
        AvaloniaProperty.Register<ZoomableCanvas, object>(nameof(CanvasContent));

    public object CanvasContent
    {
        get => GetValue(CanvasContentProperty);
        set => SetValue(CanvasContentProperty, value);
    }

    /// <summary>
    /// Optional overlay rendered in the top row above the horizontal ruler,
    /// spanning the full width. Collapses to nothing when
    /// <see cref="OverlayHeight"/> is 0.
    /// </summary>
    public static readonly StyledProperty<object> OverlayContentProperty =
        AvaloniaProperty.Register<ZoomableCanvas, object>(nameof(OverlayContent));

    public object OverlayContent
    {
        get => GetValue(OverlayContentProperty);
        set => SetValue(OverlayContentProperty, value);
    }

    /// <summary>
    /// Height of the overlay row (no ruler is drawn there). 0 = no row.
    /// </summary>
    public static readonly StyledProperty<double> OverlayHeightProperty =
        AvaloniaProperty.Register<ZoomableCanvas, double>(nameof(OverlayHeight), 0.0);

    public double OverlayHeight
    {
        get => GetValue(OverlayHeightProperty);
        set => SetValue(OverlayHeightProperty, value);
    }

    /// <summary>
    /// Size of the outside-area margin as a fraction of the working canvas
    /// size (0.2 = 20 % on each side). 0 disables the outside area entirely.
    /// </summary>
    public static readonly StyledProperty<double> OutsideAreaMarginRatioProperty =
        AvaloniaProperty.Register<ZoomableCanvas, double>(nameof(OutsideAreaMarginRatio), 0.0);

    public double OutsideAreaMarginRatio
    {
        get => GetValue(OutsideAreaMarginRatioProperty);
        set => SetValue(OutsideAreaMarginRatioProperty, value);
    }

    /// <summary>
    /// When true, the pointer readout centres the 0/0 origin in the middle of
    /// the canvas. When false, the origin stays at the top-left corner.
    /// </summary>
    public static readonly StyledProperty<bool> UseCenteredOriginCoordinatesProperty =
        AvaloniaProperty.Register<ZoomableCanvas, bool>(nameof(UseCenteredOriginCoordinates), false);

    public bool UseCenteredOriginCoordinates
    {
        get => GetValue(UseCenteredOriginCoordinatesProperty);
        set => SetValue(UseCenteredOriginCoordinatesProperty, value);
    }

    /// <summary>
    /// When true, the pointer readout flips the Y sign so that positive Y points
    /// up instead of down (works alone or together with
    /// <see cref="UseCenteredOriginCoordinates"/>).
    /// </summary>
    public static readonly StyledProperty<bool> UseInvertedYCoordinatesProperty =
        AvaloniaProperty.Register<ZoomableCanvas, bool>(nameof(UseInvertedYCoordinates), false);

    public bool UseInvertedYCoordinates
    {
        get => GetValue(UseInvertedYCoordinatesProperty);
        set => SetValue(UseInvertedYCoordinatesProperty, value);
    }

    /// <summary>
    /// Shows or hides the canvas grid background.
    /// </summary>
    public static readonly StyledProperty<bool> IsGridVisibleProperty =
        AvaloniaProperty.Register<ZoomableCanvas, bool>(nameof(IsGridVisible), true);

    public bool IsGridVisible
    {
        get => GetValue(IsGridVisibleProperty);
        set => SetValue(IsGridVisibleProperty, value);
    }

    /// <summary>
    /// Mouse button used for panning (left button by default).
    /// </summary>
    public static readonly StyledProperty<ButtonName> PanButtonProperty =
        AvaloniaProperty.Register<ZoomableCanvas, ButtonName>(nameof(PanButton), ButtonName.Left);

    public ButtonName PanButton
    {
        get => GetValue(PanButtonProperty);
        set => SetValue(PanButtonProperty, value);
    }

    // Observable view-state; the toolbar drives these via internal methods.
    public static readonly DirectProperty<ZoomableCanvas, double> CurrentZoomProperty =
        AvaloniaProperty.RegisterDirect<ZoomableCanvas, double>(
            nameof(CurrentZoom),
            o => o.CurrentZoom);

    public double CurrentZoom
    {
        get => _currentZoom;
        private set => SetAndRaise(CurrentZoomProperty, ref _currentZoom, value);
    }

    public static readonly DirectProperty<ZoomableCanvas, double> ZoomPercentProperty =
        AvaloniaProperty.RegisterDirect<ZoomableCanvas, double>(
            nameof(ZoomPercent),
            o => o.ZoomPercent,
            (o, v) => o.ZoomPercent = v,
            defaultBindingMode: BindingMode.TwoWay);

    public double ZoomPercent
    {
        get => _zoomPercent;
        set
        {
            // Math.Clamp passes NaN straight through, so NaN and infinity are rejected here.
            // _zoomPercent is not set in this setter; it updates once SyncZoomState sees the
            // ZoomBorder change. Example: 250 becomes zoom 2.5.
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            ApplyZoom(Math.Clamp(value / 100.0, MinZoom, MaxZoom));
        }
    }

    public static readonly DirectProperty<ZoomableCanvas, bool> CanZoomInProperty =
        AvaloniaProperty.RegisterDirect<ZoomableCanvas, bool>(nameof(CanZoomIn), o => o.CanZoomIn);

    public bool CanZoomIn
    {
        get => _canZoomIn;
        private set => SetAndRaise(CanZoomInProperty, ref _canZoomIn, value);
    }

    public static readonly DirectProperty<ZoomableCanvas, bool> CanZoomOutProperty =
        AvaloniaProperty.RegisterDirect<ZoomableCanvas, bool>(nameof(CanZoomOut), o => o.CanZoomOut);

    public bool CanZoomOut
    {
        get => _canZoomOut;
        private set => SetAndRaise(CanZoomOutProperty, ref _canZoomOut, value);
    }

    // True while zooming/panning with the wheel or the pan button.
    // Consumers can bind to it (e.g. throttle re-renders while interacting).
    public static readonly DirectProperty<ZoomableCanvas, bool> IsInteractingProperty =
        AvaloniaProperty.RegisterDirect<ZoomableCanvas, bool>(nameof(IsInteracting), o => o.IsInteracting);

    public bool IsInteracting
    {
        get => _isInteracting;
        private set => SetAndRaise(IsInteractingProperty, ref _isInteracting, value);
    }

    private const int InteractionSettleMs = 150;

    static ZoomableCanvas()
    {
        // Class handlers keep the rulers and outside area in step with size and margin changes
        // made after construction, including from bindings.
        CanvasWidthProperty.Changed.AddClassHandler<ZoomableCanvas>((c, _) => c.UpdateCanvasSize());
        CanvasHeightProperty.Changed.AddClassHandler<ZoomableCanvas>((c, _) => c.UpdateCanvasSize());
        OutsideAreaMarginRatioProperty.Changed.AddClassHandler<ZoomableCanvas>((c, _) => c.UpdateOutsideArea());
    }

    // ---------------------------------------------------------------------------
    // Private fields & state
    // ---------------------------------------------------------------------------
    private double _currentZoom = 1.0;
    /// <summary>
    /// These placeholder values hold until the first SyncZoomState.
    /// </summary>
    private double _zoomPercent = 100.0;
    private bool _canZoomIn = true;
    private bool _canZoomOut = true;
    private bool _isInteracting;
    private ZoomBorder? _zoomBorder;
    private Canvas? _canvas;
    private TextBlock? _coordLabel;
    private bool _rulerUpdateQueued;
    private bool _clampingZoom;
    private int _interactionGeneration;

    public ZoomableCanvas()
    {
        InitializeComponent();

        _zoomBorder = this.Find<ZoomBorder>("ZoomBorderControl");
        _canvas     = this.Find<Canvas>("InnerCanvas");
        _coordLabel = this.Find<TextBlock>("CoordLabel");

        // Sync observable state and rulers with the pan/zoom transform.
        if (_zoomBorder is not null)
        {
            _zoomBorder.PropertyChanged += ZoomBorder_PropertyChanged;
            // Viewport resizes change what the rulers show even when the transform is unchanged.
            _zoomBorder.GetObservable(BoundsProperty).Subscribe(_ => QueueRulerUpdate());
            _zoomBorder.PointerMoved    += ZoomBorder_PointerMoved;
            _zoomBorder.PointerExited   += ZoomBorder_PointerExited;

            // Block wheel zoom beyond the limits on the tunnel phase, before the
            // ZoomBorder sees the event.
            _zoomBorder.AddHandler(
                InputElement.PointerWheelChangedEvent,
                ZoomBorder_PointerWheelTunnel,
                RoutingStrategies.Tunnel);
        }

        if (_canvas is not null)
            _canvas.GetObservable(BoundsProperty).Subscribe(_ => QueueRulerUpdate());

        AttachedToVisualTree += ZoomableCanvas_AttachedToVisualTree;

        UpdateCanvasSize();
    }

    // ---------------------------------------------------------------------------
    // Initialisation
    // ---------------------------------------------------------------------------
    private void ZoomableCanvas_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (_canvas is null) return;

        // Apply initial zoom centred on the inner canvas
        SetZoom(InitialZoom, _canvas.Width / 2, _canvas.Height / 2);

        QueueRulerUpdate();
    }

    private void UpdateCanvasSize()
    {
        var hRuler = this.Find<RulerControl>("HorizontalRuler");
        var vRuler = this.Find<RulerControl>("VerticalRuler");

        if (hRuler != null) hRuler.CanvasSize = CanvasWidth;
        if (vRuler != null) vRuler.CanvasSize = CanvasHeight;

        UpdateOutsideArea();
        QueueRulerUpdate();
    }

    /// <summary>
    /// Sizes and positions the outside-area margin and the size-adaptive
    /// dashed outline around the working canvas. A margin of 0 (or a zero-size
    /// canvas) hides both and restores normal clipping of the inner canvas.
    /// </summary>
    private void UpdateOutsideArea()
    {
        var outsideArea = this.Find<Border>("OutsideArea");
        if (outsideArea is null) return;

        double ratio = OutsideAreaMarginRatio;
        bool enabled = ratio > 0.0 && CanvasWidth > 0.0 && CanvasHeight > 0.0;

        // The margin must be able to render outside the inner canvas.
        if (_canvas is not null)
            _canvas.ClipToBounds = !enabled;

        outsideArea.IsVisible = enabled;
        if (!enabled) return;

        // Example: width 600 and ratio 0.2 give marginX 120, so Left is −120 and Width is 840.
        double marginX = CanvasWidth * ratio;
        double marginY = CanvasHeight * ratio;

        Canvas.SetLeft(outsideArea, -marginX);
        Canvas.SetTop(outsideArea, -marginY);
        outsideArea.Width  = CanvasWidth  + 2.0 * marginX;
        outsideArea.Height = CanvasHeight + 2.0 * marginY;

        UpdateOutsideStroke();
    }

    /// <summary>
    /// Scales the outline stroke by the current zoom so it always renders at
    /// ~1 physical pixel regardless of how far the user zooms in or out.
    /// </summary>
    private void UpdateOutsideStroke()
    {
        var outline = this.Find<Rectangle>("OutsideAreaOutline");
        if (outline is null) return;

        double zoom = CurrentZoom < ZoomEpsilon ? 1.0 : CurrentZoom;
        // The stroke lives inside the zoomed canvas, so it is divided by zoom. Example: at zoom
        // 0.2 a 5 mm stroke renders as 1 px.
        outline.StrokeThickness = OutsideStrokePx / zoom;
    }

    // ---------------------------------------------------------------------------
    // ZoomBorder event handlers
    // ---------------------------------------------------------------------------
    private void ZoomBorder_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_zoomBorder is null || _canvas is null) return;

        // Only transform-related properties trigger a sync; other ZoomBorder changes are ignored.
        if (e.Property == ZoomBorder.ZoomXProperty ||
            e.Property == ZoomBorder.ZoomYProperty ||
            e.Property == ZoomBorder.OffsetXProperty ||
            e.Property == ZoomBorder.OffsetYProperty)
        {
            SyncZoomState();
            QueueRulerUpdate();
        }
    }

    private void SyncZoomState()
    {
        if (_zoomBorder is null) return;

        // Only ZoomX is read, so X and Y zoom are treated as equal. A near-zero zoom is reported
        // as 1.0 so CurrentZoom never becomes a divisor close to zero.
        double z = Math.Abs(_zoomBorder.ZoomX) < ZoomEpsilon ? 1.0 : Math.Abs(_zoomBorder.ZoomX);
        CurrentZoom = z;
        // Writes the field directly instead of going through the ZoomPercent setter, which would
        // call ApplyZoom and feed the value back into the ZoomBorder. The value is rounded to
        // whole percent, so zoom 0.2 shows as 20.
        SetAndRaise(ZoomPercentProperty, ref _zoomPercent, Math.Round(z * 100.0));
        // The small tolerance disables the button once zoom sits at the limit, even with rounding
        // noise.
        CanZoomIn  = z < MaxZoom - ZoomEpsilon;
        CanZoomOut = z > MinZoom + ZoomEpsilon;
        UpdateOutsideStroke();
        EnforceZoomLimits(z);
        MarkInteracting();
    }

    /// <summary>
    /// Flags the canvas as interacting and restarts a short settle timer, so the
    /// flag covers the whole burst of wheel/pan events plus a brief tail.
    /// </summary>
    private void MarkInteracting()
    {
        IsInteracting = true;

        var generation = ++_interactionGeneration;
        // A new timer is created on every call. Each timer stops itself after its first tick, and
        // only the one from the latest call clears the flag. Example: events at 0 and 100 ms give
        // ticks at 150 and 250 ms; the 150 ms tick sees an older generation and leaves the flag
        // set.
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(InteractionSettleMs), DispatcherPriority.Normal, (_, _) => { });
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (generation == _interactionGeneration)
                IsInteracting = false;
        };
        timer.Start();
    }

    private void EnforceZoomLimits(double zoom)
    {
        // Only one clamp is queued at a time. The posted ApplyZoom raises ZoomBorder changes that
        // call back into here, and by then the zoom is inside the limits, so the loop stops.
        if (_clampingZoom) return;
        if (zoom >= MinZoom - ZoomEpsilon && zoom <= MaxZoom + ZoomEpsilon) return;

        _clampingZoom = true;
        // Posted at Render priority so the clamp runs after the ZoomBorder has finished its
        // current update, rather than fighting it mid-change.
        Dispatcher.UIThread.Post(() =>
        {
            _clampingZoom = false;
            ApplyZoom(Math.Clamp(CurrentZoom, MinZoom, MaxZoom));
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Stops wheel zoom that would go past the zoom limits by marking the
    /// event handled before the ZoomBorder processes it.
    /// </summary>
    private void ZoomBorder_PointerWheelTunnel(object? sender, PointerWheelEventArgs e)
    {
        // Horizontal-only wheel movement is never blocked. A positive Y delta is treated as zoom
        // in.
        if (e.Delta.Y == 0) return;
        if ((e.Delta.Y > 0 && !CanZoomIn) || (e.Delta.Y < 0 && !CanZoomOut))
            e.Handled = true;
    }

    private void QueueRulerUpdate()
    {
        // Coalesces many bounds and transform notifications into one ruler update per dispatcher
        // pass. The flag is cleared before the update so changes made during it queue a fresh
        // pass.
        if (_rulerUpdateQueued) return;
        _rulerUpdateQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _rulerUpdateQueued = false;
            UpdateRulersFromTransform();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Maps the inner canvas transform into ruler zoom/offset and grid zoom,
    /// expressed in ZoomBorder viewport coordinates.
    /// </summary>
    private void UpdateRulersFromTransform()
    {
        if (_zoomBorder is null || _canvas is null) return;

        var horizontalRuler = this.Find<RulerControl>("HorizontalRuler");
        var verticalRuler = this.Find<RulerControl>("VerticalRuler");
        var gridBg = this.Find<GridBackground>("CanvasGridBackground");
        // Returns early when none of the targets exist, avoiding the transform lookup.
        if (horizontalRuler is null && verticalRuler is null && gridBg is null) return;

        // TransformToVisual returns null while the two visuals share no visual tree, such as
        // before attachment.
        var transform = _canvas.TransformToVisual(_zoomBorder);
        if (transform is null) return;

        var m = transform.Value;
        double zoomX = Math.Abs(m.M11) < ZoomEpsilon ? 1.0 : m.M11;
        double zoomY = Math.Abs(m.M22) < ZoomEpsilon ? 1.0 : m.M22;
        // Converts the screen translation into canvas millimetres. Example: M11 = 2 and M31 = −100
        // give offset 50, so the viewport's left edge shows 50 mm.
        double offsetX = -m.M31 / zoomX;
        double offsetY = -m.M32 / zoomY;

        if (horizontalRuler is not null)
        {
            horizontalRuler.Zoom   = Math.Abs(zoomX);
            horizontalRuler.Offset = offsetX;
            horizontalRuler.InvalidateVisual();
        }

        if (verticalRuler is not null)
        {
            verticalRuler.Zoom   = Math.Abs(zoomY);
            verticalRuler.Offset = offsetY;
            verticalRuler.InvalidateVisual();
        }

        if (gridBg is not null)
        {
            gridBg.ZoomX = Math.Abs(zoomX);
            gridBg.ZoomY = Math.Abs(zoomY);
            gridBg.InvalidateVisual();
        }
    }

    private void ZoomBorder_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_zoomBorder is null || _canvas is null) return;

        var transform = _canvas.TransformToVisual(_zoomBorder);
        if (transform is null) return;
        var m = transform.Value;
        if (Math.Abs(m.M11) < ZoomEpsilon || Math.Abs(m.M22) < ZoomEpsilon) return;

        var pos  = e.GetPosition(_zoomBorder);
        // Inverse of the canvas transform. Example: M11 = 2, M31 = 40 and pointer X 140 give cx =
        // 50 mm.
        double cx = (pos.X - m.M31) / m.M11;
        double cy = (pos.Y - m.M32) / m.M22;

        // Publish the canvas-space position for pointer-anchored zoom / overlays.
        PointerCanvasPositionMm = new Point(cx, cy);

        // When no label is bound, the position can still be read from
        // PointerCanvasPositionMm above.
        if (_coordLabel is null) return;

        double x = cx;
        double y = cy;
        if (UseCenteredOriginCoordinates)
        {
            // Example: a 600 mm wide canvas with cx 50 reads as x = −250. The Y flip below is
            // applied after centring.
            x -= CanvasWidth / 2.0;
            y -= CanvasHeight / 2.0;
        }
        if (UseInvertedYCoordinates)
            y = -y;
        _coordLabel.Text      = $"X: {x:F1} mm  Y: {y:F1} mm";
        _coordLabel.IsVisible = true;
    }

    private void ZoomBorder_PointerExited(object? sender, PointerEventArgs e)
    {
        // Cleared so consumers do not anchor to a stale position once the pointer leaves.
        PointerCanvasPositionMm = null;
        if (_coordLabel is not null) _coordLabel.IsVisible = false;
    }

    /// <summary>
    /// Current pointer position in canvas (mm) space while the pointer is over
    /// the zoom/pan area, or <c>null</c> when it is outside (or no view
    /// transform is available yet). Use it to anchor overlays (e.g. a colour
    /// swatch) or to reason about zoom centring.
    /// </summary>
    public Point? PointerCanvasPositionMm { get; private set; }

    /// <summary>
    /// The canvas (mm) area currently visible in the viewport, or <c>null</c>
    /// when no view transform is available yet. Useful for anchoring overlays
    /// (e.g. a colour swatch) to the top-right corner of what the user sees,
    /// independent of pan or zoom.
    /// </summary>
    public Rect? VisibleCanvasRectMm
    {
        get
        {
            if (_zoomBorder is null || _canvas is null) return null;

            var transform = _canvas.TransformToVisual(_zoomBorder);
            if (transform is null) return null;

            var m = transform.Value;
            if (Math.Abs(m.M11) < ZoomEpsilon || Math.Abs(m.M22) < ZoomEpsilon) return null;

            var bounds = _zoomBorder.Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0) return null;

            // The viewport corners (0,0) and (width,height) are mapped through the inverse
            // transform. Example: M11 = 2, M31 = −100 and width 800 give 50 to 450 mm.
            double leftMm = -m.M31 / m.M11;
            double topMm = -m.M32 / m.M22;
            double rightMm = (bounds.Width - m.M31) / m.M11;
            double bottomMm = (bounds.Height - m.M32) / m.M22;

            return new Rect(new Point(leftMm, topMm), new Point(rightMm, bottomMm));
        }
    }

    // ---------------------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Sets zoom to target <paramref name="zoom"/> centred on viewport point
    /// <paramref name="centerX"/>/<paramref name="centerY"/>.
    /// </summary>
    public void SetZoom(double zoom, double centerX, double centerY)
    {
        // This is not clamped here. A result outside the limits is pulled back by
        // EnforceZoomLimits once the ZoomBorder reports it.
        _zoomBorder?.Zoom(zoom, centerX, centerY, false);
    }

    public void ZoomInStep()
    {
        // Example: 0.2 steps to 0.25 on zoom in and to 0.16 on zoom out. 45 steps in to 56.25,
        // which clamps to 50.
        ApplyZoom(Math.Clamp(CurrentZoom * ZoomStepRatio, MinZoom, MaxZoom));
    }

    public void ZoomOutStep()
    {
        ApplyZoom(Math.Clamp(CurrentZoom / ZoomStepRatio, MinZoom, MaxZoom));
    }

    /// <summary>
    /// Toggles the background grid visibility.
    /// </summary>
    public void ToggleGrid()
    {
        IsGridVisible = !IsGridVisible;
    }

    /// <summary>
    /// Applies an absolute zoom level:
    ///   relativeZoom = targetZoom / currentZoom  → passed to ZoomBorder.ZoomTo()
    /// This centres the zoom on the current viewport middle.
    /// </summary>
    private void ApplyZoom(double zoom)
    {
        if (_zoomBorder is null || _canvas is null) return;

        double currentZoomX = Math.Abs(_zoomBorder.ZoomX);
        if (currentZoomX < ZoomEpsilon)
        {
            // Fallback: if currently zoomed to near-zero, set absolute zoom centred.
            _zoomBorder.Zoom(zoom, _canvas.Width / 2, _canvas.Height / 2, false);
            return;
        }

        // ZoomTo takes a ratio, not an absolute zoom. Example: current 0.2 and target 0.25 give
        // 1.25. Ratios within epsilon of 1 are skipped so no transform change or interaction flag
        // is raised.
        double relativeZoom = zoom / currentZoomX;
        if (Math.Abs(relativeZoom - 1.0) < ZoomEpsilon) return;

        var (centreX, centreY) = ViewportCenterInCanvas();
        _zoomBorder.ZoomTo(relativeZoom, centreX, centreY, false);
    }

    /// <summary>
    /// Zooms the whole working canvas to fill the viewport, leaving a small
    /// margin, and centres it.
    /// </summary>
    public void FitCanvas()
    {
        FitRect(new Rect(0, 0, CanvasWidth, CanvasHeight));
    }

    /// <summary>
    /// Zooms a specific rectangle (canvas mm coordinates with a top-left origin)
    /// to fill the viewport, leaving a small margin, and centres it. Sizes below
    /// <see cref="MinFitSizeMm"/> are treated as that size. Does nothing while
    /// the viewport has no size.
    /// </summary>
    public void FitRect(Rect rectMm)
    {
        if (_zoomBorder is null || _canvas is null) return;

        var view = _zoomBorder.Bounds;
        if (view.Width <= 0 || view.Height <= 0) return;

        double width  = Math.Max(rectMm.Width, MinFitSizeMm);
        // Example: an empty 0×0 box is fitted as 1×1 mm.
        double height = Math.Max(rectMm.Height, MinFitSizeMm);

        // Example: a 1000×500 view and a 600×400 rect give min(1.667, 1.25) × 0.92 = 1.15.
        double zoom = Math.Clamp(Math.Min(view.Width / width, view.Height / height) * FitFillRatio,
            MinZoom, MaxZoom);

        var canvasToViewport = _canvas.TransformToVisual(_zoomBorder);
        if (canvasToViewport is not { } m) return;
        // This is the part of the canvas-to-viewport translation that does not come from the
        // ZoomBorder's own offset, such as layout placement. It is subtracted so that the new
        // matrix places the rectangle centre exactly at the viewport centre.
        double baseOffsetX = m.M31 - _zoomBorder.OffsetX;
        double baseOffsetY = m.M32 - _zoomBorder.OffsetY;
        var cc = rectMm.Center;

        // The translation puts canvas point cc at the viewport centre. Example: view width 1000,
        // cc.X 300, zoom 1.15, base 0 gives 500 − 345 = 155.
        _zoomBorder.SetMatrix(new Matrix(
            zoom, 0, 0, zoom,
            view.Width / 2 - baseOffsetX - cc.X * zoom,
            view.Height / 2 - baseOffsetY - cc.Y * zoom), false);
    }

    private (double x, double y) ViewportCenterInCanvas()
    {
        // Used as the anchor only when no usable transform exists; this is the middle of the
        // canvas, not the viewport.
        var viewportCenter = new Point(_canvas!.Width / 2, _canvas.Height / 2);

        // Find viewport centre expressed in inner-canvas coordinates so zoom stays stable
        // across repeated presses.
        var canvasToViewport = _canvas.TransformToVisual(_zoomBorder!);
        if (canvasToViewport is not { } m || Math.Abs(m.M11) < ZoomEpsilon || Math.Abs(m.M22) < ZoomEpsilon)
            return (viewportCenter.X, viewportCenter.Y);

        // Maps the viewport middle back into canvas coordinates, so repeated steps keep the same
        // visible point fixed.
        return ((_zoomBorder!.Bounds.Width / 2 - m.M31) / m.M11,
                (_zoomBorder.Bounds.Height / 2 - m.M32) / m.M22);
    }

    public void ResetZoom()
    {
        if (_canvas is null) return;
        // Uses the same absolute zoom and anchor as the initial zoom on attach.
        SetZoom(InitialZoom, _canvas.Width / 2, _canvas.Height / 2);
    }
}
