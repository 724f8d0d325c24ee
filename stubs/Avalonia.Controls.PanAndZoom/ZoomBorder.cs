// Stands in for Avalonia.Controls.PanAndZoom.ZoomBorder from the Avalonia.Controls.PanAndZoom package (not served here).
// A Border whose child is drawn through a pan/zoom matrix: the mouse wheel zooms about the
// pointer, dragging with PanButton pans.
using Avalonia.Input;
using Avalonia.Media;

namespace Avalonia.Controls.PanAndZoom;

/// <summary>
/// Keeps one matrix as its only view state. Zoom, ZoomTo, Uniform and dragging each build a new
/// matrix and pass it through SetMatrix, which clamps only the two scale terms when
/// EnableConstrains is on. ApplyMatrix then sets the matrix as the child's render transform with a
/// top-left origin and copies its terms into the read-only zoom and offset properties. A newly set
/// child gets the current matrix at once, and skipTransitions changes nothing in this stub.
/// </summary>
public class ZoomBorder : Border
{
    public static readonly StyledProperty<double> ZoomSpeedProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(ZoomSpeed), 1.2);

    public static readonly StyledProperty<bool> EnableConstrainsProperty =
        AvaloniaProperty.Register<ZoomBorder, bool>(nameof(EnableConstrains), true);

    public static readonly StyledProperty<double> MinZoomXProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MinZoomX), double.NegativeInfinity);

    public static readonly StyledProperty<double> MaxZoomXProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MaxZoomX), double.PositiveInfinity);

    public static readonly StyledProperty<double> MinZoomYProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MinZoomY), double.NegativeInfinity);

    public static readonly StyledProperty<double> MaxZoomYProperty =
        AvaloniaProperty.Register<ZoomBorder, double>(nameof(MaxZoomY), double.PositiveInfinity);

    public static readonly StyledProperty<ButtonName> PanButtonProperty =
        AvaloniaProperty.Register<ZoomBorder, ButtonName>(nameof(PanButton), ButtonName.Left);

    public static readonly DirectProperty<ZoomBorder, double> ZoomXProperty =
        AvaloniaProperty.RegisterDirect<ZoomBorder, double>(nameof(ZoomX), o => o.ZoomX);

    public static readonly DirectProperty<ZoomBorder, double> ZoomYProperty =
        AvaloniaProperty.RegisterDirect<ZoomBorder, double>(nameof(ZoomY), o => o.ZoomY);

    public static readonly DirectProperty<ZoomBorder, double> OffsetXProperty =
        AvaloniaProperty.RegisterDirect<ZoomBorder, double>(nameof(OffsetX), o => o.OffsetX);

    public static readonly DirectProperty<ZoomBorder, double> OffsetYProperty =
        AvaloniaProperty.RegisterDirect<ZoomBorder, double>(nameof(OffsetY), o => o.OffsetY);

    private Matrix _matrix = Matrix.Identity;
    private double _zoomX = 1, _zoomY = 1, _offsetX, _offsetY;
    private Point? _panStart;

    static ZoomBorder()
    {
        ChildProperty.Changed.AddClassHandler<ZoomBorder>((o, _) => o.ApplyMatrix());
    }

    public double ZoomSpeed { get => GetValue(ZoomSpeedProperty); set => SetValue(ZoomSpeedProperty, value); }
    public bool EnableConstrains { get => GetValue(EnableConstrainsProperty); set => SetValue(EnableConstrainsProperty, value); }
    public double MinZoomX { get => GetValue(MinZoomXProperty); set => SetValue(MinZoomXProperty, value); }
    public double MaxZoomX { get => GetValue(MaxZoomXProperty); set => SetValue(MaxZoomXProperty, value); }
    public double MinZoomY { get => GetValue(MinZoomYProperty); set => SetValue(MinZoomYProperty, value); }
    public double MaxZoomY { get => GetValue(MaxZoomYProperty); set => SetValue(MaxZoomYProperty, value); }
    public ButtonName PanButton { get => GetValue(PanButtonProperty); set => SetValue(PanButtonProperty, value); }

    /// <summary>Horizontal scale of the child (M11 of the matrix).</summary>
    public double ZoomX { get => _zoomX; private set => SetAndRaise(ZoomXProperty, ref _zoomX, value); }
    /// <summary>Vertical scale of the child (M22 of the matrix).</summary>
    public double ZoomY { get => _zoomY; private set => SetAndRaise(ZoomYProperty, ref _zoomY, value); }
    /// <summary>Horizontal translation of the child (M31 of the matrix).</summary>
    public double OffsetX { get => _offsetX; private set => SetAndRaise(OffsetXProperty, ref _offsetX, value); }
    /// <summary>Vertical translation of the child (M32 of the matrix).</summary>
    public double OffsetY { get => _offsetY; private set => SetAndRaise(OffsetYProperty, ref _offsetY, value); }

    /// <summary>Sets an absolute zoom that keeps child point (x, y) in place.</summary>
    public void Zoom(double zoom, double x, double y, bool skipTransitions = false) =>
        SetMatrix(ScaleAt(zoom, x, y), skipTransitions);

    /// <summary>Multiplies the zoom by <paramref name="ratio"/>, keeping child point (x, y) in place.</summary>
    public void ZoomTo(double ratio, double x, double y, bool skipTransitions = false) =>
        SetMatrix(ScaleAt(ratio, x, y) * _matrix, skipTransitions);

    public void SetMatrix(Matrix matrix, bool skipTransitions = false)
    {
        if (EnableConstrains)
            matrix = new Matrix(Math.Clamp(matrix.M11, MinZoomX, MaxZoomX), matrix.M12, matrix.M21,
                Math.Clamp(matrix.M22, MinZoomY, MaxZoomY), matrix.M31, matrix.M32);
        _matrix = matrix;
        ApplyMatrix();
    }

    /// <summary>Scales the child to fit the border, keeping its aspect ratio, and centres it.</summary>
    public void Uniform(bool skipTransitions = false)
    {
        if (Child is not { } child || child.Bounds.Width <= 0 || child.Bounds.Height <= 0 ||
            Bounds.Width <= 0 || Bounds.Height <= 0)
            return;
        var scale = Math.Min(Bounds.Width / child.Bounds.Width, Bounds.Height / child.Bounds.Height);
        // The translation is in the child's own frame, so its layout position is taken out.
        SetMatrix(new Matrix(scale, 0, 0, scale,
            (Bounds.Width - child.Bounds.Width * scale) / 2 - child.Bounds.X,
            (Bounds.Height - child.Bounds.Height * scale) / 2 - child.Bounds.Y), skipTransitions);
    }

    private static Matrix ScaleAt(double scale, double x, double y) =>
        new(scale, 0, 0, scale, x - scale * x, y - scale * y);

    private void ApplyMatrix()
    {
        if (Child is { } child)
        {
            child.RenderTransformOrigin = RelativePoint.TopLeft;
            child.RenderTransform = new MatrixTransform(_matrix);
        }
        ZoomX = _matrix.M11;
        ZoomY = _matrix.M22;
        OffsetX = _matrix.M31;
        OffsetY = _matrix.M32;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.Handled || Child is not { } child || e.Delta.Y == 0)
            return;
        var point = e.GetPosition(child);
        ZoomTo(Math.Pow(ZoomSpeed, e.Delta.Y), point.X, point.Y);
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var properties = e.GetCurrentPoint(this).Properties;
        var pressed = PanButton switch
        {
            ButtonName.Left => properties.IsLeftButtonPressed,
            ButtonName.Right => properties.IsRightButtonPressed,
            _ => properties.IsMiddleButtonPressed
        };
        if (e.Handled || !pressed)
            return;
        _panStart = e.GetPosition(this);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_panStart is not { } start)
            return;
        var point = e.GetPosition(this);
        _panStart = point;
        SetMatrix(_matrix * Matrix.CreateTranslation(point.X - start.X, point.Y - start.Y));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_panStart is null)
            return;
        _panStart = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _panStart = null;
    }
}
