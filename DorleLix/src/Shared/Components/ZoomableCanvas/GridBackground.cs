using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace DorleLix.Modules.Shared.Components.ZoomableCanvas;

/// <summary>
/// Millimetre grid drawn inside the zoomed canvas: major lines every BaseGridSize mm, minor lines
/// every fifth of it while they stay at least 6 px apart on screen. Line thicknesses are in screen
/// pixels, so they are divided by the current zoom.
/// </summary>
public class GridBackground : Control
{
    public static readonly StyledProperty<double> BaseGridSizeProperty =
        AvaloniaProperty.Register<GridBackground, double>(nameof(BaseGridSize), 25);
    public static readonly StyledProperty<IBrush?> MinorGridBrushProperty =
        AvaloniaProperty.Register<GridBackground, IBrush?>(nameof(MinorGridBrush));
    public static readonly StyledProperty<IBrush?> MajorGridBrushProperty =
        AvaloniaProperty.Register<GridBackground, IBrush?>(nameof(MajorGridBrush));
    public static readonly StyledProperty<double> MinorLineThicknessProperty =
        AvaloniaProperty.Register<GridBackground, double>(nameof(MinorLineThickness), 0.7);
    public static readonly StyledProperty<double> MajorLineThicknessProperty =
        AvaloniaProperty.Register<GridBackground, double>(nameof(MajorLineThickness), 1);

    static GridBackground()
    {
        AffectsRender<GridBackground>(BaseGridSizeProperty, MinorGridBrushProperty, MajorGridBrushProperty,
            MinorLineThicknessProperty, MajorLineThicknessProperty);
    }

    public double BaseGridSize { get => GetValue(BaseGridSizeProperty); set => SetValue(BaseGridSizeProperty, value); }
    public IBrush? MinorGridBrush { get => GetValue(MinorGridBrushProperty); set => SetValue(MinorGridBrushProperty, value); }
    public IBrush? MajorGridBrush { get => GetValue(MajorGridBrushProperty); set => SetValue(MajorGridBrushProperty, value); }
    public double MinorLineThickness { get => GetValue(MinorLineThicknessProperty); set => SetValue(MinorLineThicknessProperty, value); }
    public double MajorLineThickness { get => GetValue(MajorLineThicknessProperty); set => SetValue(MajorLineThicknessProperty, value); }

    /// <summary>
    /// ZoomX and ZoomY are plain properties outside AffectsRender, so changing them alone does not
    /// trigger a redraw.
    /// </summary>
    public double ZoomX { get; set; } = 1;
    public double ZoomY { get; set; } = 1;

    public override void Render(DrawingContext context)
    {
        // A zero or negative grid size would make DrawLines loop forever. A zero zoom would divide
        // the thickness by zero.
        if (BaseGridSize <= 0 || ZoomX <= 0 || ZoomY <= 0)
            return;
        // The smaller zoom decides, so lines are never thinner than the set thickness on either
        // axis.
        var zoom = Math.Min(ZoomX, ZoomY);
        var minor = BaseGridSize / 5;
        // Example: BaseGridSize 25 gives minor lines every 5 mm, shown once the zoom reaches 1.2
        // px/mm (5 × 1.2 = 6).
        if (minor * zoom >= 6)
            DrawLines(context, minor, new Pen(MinorGridBrush ?? Brushes.Transparent, MinorLineThickness / zoom));
        // Major lines are drawn after minor ones, so they cover them where the two coincide.
        DrawLines(context, BaseGridSize, new Pen(MajorGridBrush ?? Brushes.Transparent, MajorLineThickness / zoom));
    }

    private void DrawLines(DrawingContext context, double step, IPen pen)
    {
        // Lines start at 0 and include the far edge when the bounds are an exact multiple of the
        // step.
        for (var x = 0.0; x <= Bounds.Width; x += step)
            context.DrawLine(pen, new Point(x, 0), new Point(x, Bounds.Height));
        for (var y = 0.0; y <= Bounds.Height; y += step)
            context.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
    }
}
