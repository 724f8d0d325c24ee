using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Globalization;

namespace DorleLix.Modules.Shared.Components.ZoomableCanvas;

/// <summary>
/// Millimetre ruler beside the zoomable canvas. A canvas position p (mm) is drawn at
/// (p − Offset) × Zoom pixels; ticks are laid out only over 0..CanvasSize.
/// </summary>
public class RulerControl : Control
{
    public const double RulerThickness = 20;
    /// <summary>
    /// Lets layout reserve exactly the width or height the ruler draws in.
    /// </summary>
    public static readonly GridLength ThicknessGridLength = new(RulerThickness);

    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<RulerControl, Orientation>(nameof(Orientation));
    public static readonly StyledProperty<IBrush?> RulerBackgroundProperty =
        AvaloniaProperty.Register<RulerControl, IBrush?>(nameof(RulerBackground));
    public static readonly StyledProperty<IBrush?> RulerForegroundProperty =
        AvaloniaProperty.Register<RulerControl, IBrush?>(nameof(RulerForeground));
    public static readonly StyledProperty<IBrush?> RulerTickBrushProperty =
        AvaloniaProperty.Register<RulerControl, IBrush?>(nameof(RulerTickBrush));

    static RulerControl()
    {
        AffectsRender<RulerControl>(OrientationProperty, RulerBackgroundProperty, RulerForegroundProperty, RulerTickBrushProperty);
    }

    public Orientation Orientation { get => GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
    public IBrush? RulerBackground { get => GetValue(RulerBackgroundProperty); set => SetValue(RulerBackgroundProperty, value); }
    public IBrush? RulerForeground { get => GetValue(RulerForegroundProperty); set => SetValue(RulerForegroundProperty, value); }
    public IBrush? RulerTickBrush { get => GetValue(RulerTickBrushProperty); set => SetValue(RulerTickBrushProperty, value); }

    public double CanvasSize { get; set; }
    public double Zoom { get; set; } = 1;
    public double Offset { get; set; }

    public override void Render(DrawingContext context)
    {
        var horizontal = Orientation == Orientation.Horizontal;
        var length = horizontal ? Bounds.Width : Bounds.Height;
        context.FillRectangle(RulerBackground ?? Brushes.Transparent, new Rect(Bounds.Size));
        // The background is filled first, so a ruler with no zoom or no canvas still shows as an
        // empty strip.
        if (Zoom <= 0 || CanvasSize <= 0 || length <= 0)
            return;

        // Labelled step: the smallest of 1/2/5 × 10^n mm that leaves at least 50 px between labels.
        var step = 1.0;
        // The step goes 1, 2, 5, 10, 20, 50… and never drops below 1 mm. Example: at zoom 3 px/mm,
        // 10 gives 30 px and 20 gives 60 px, so the step is 20.
        while (step * Zoom < 50)
            step *= step.ToString(CultureInfo.InvariantCulture).StartsWith("2") ? 2.5 : 2;
        // Minor ticks split each labelled step into fifths.
        var minor = step / 5;
        var pen = new Pen(RulerTickBrush ?? Brushes.Gray, 1);
        // Starts at the minor tick at or before Offset, and never before 0.
        var first = Math.Max(0, Math.Floor(Offset / minor) * minor);
        // Stops at whichever comes first, the visible end or the canvas end.
        var last = Math.Min(CanvasSize, Offset + length / Zoom);
        // The 1e-9 tolerance keeps the last tick that repeated additions of minor have pushed just
        // past last.
        for (var mm = first; mm <= last + 1e-9; mm += minor)
        {
            var pos = (mm - Offset) * Zoom;
            // A tick is major when mm is a whole multiple of step within 1e-6.
            var major = Math.Abs(mm / step - Math.Round(mm / step)) < 1e-6;
            var tick = major ? RulerThickness : RulerThickness / 3;
            if (horizontal)
                context.DrawLine(pen, new Point(pos, RulerThickness - tick), new Point(pos, RulerThickness));
            else
                context.DrawLine(pen, new Point(RulerThickness - tick, pos), new Point(RulerThickness, pos));
            if (!major)
                continue;
            // Labels are rounded to whole millimetres, which is exact because the step is at least
            // 1 mm.
            var text = new FormattedText(Math.Round(mm).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, 9, RulerForeground ?? Brushes.Gray);
            // The text is nudged off the tick line so they do not overlap.
            context.DrawText(text, horizontal ? new Point(pos + 2, 1) : new Point(1, pos + 1));
        }
    }
}
