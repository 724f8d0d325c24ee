/*
 * Draws the SVG workspace's overlay in world millimetres: the outline of a drag in progress, the
 * dashed selection bounds with their handles, the rubber band, and the outline of a shape being
 * drawn. All inputs are styled properties that are registered as affecting rendering, so the host
 * only sets values and Avalonia repaints. Render runs four passes in a fixed order, so later
 * passes paint over earlier ones. Stroke widths and handle sizes are multiplied by 1/Zoom, which
 * keeps them a constant on-screen size when the layer is drawn in a zoom-scaled space.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Draws selection chrome over the SVG workspace: bounds, handles, rubber band, drag and shape previews.
/// </summary>
public class SvgSelectionLayer : Control
{
    /// <summary>
    /// Handle edge length in screen units; RenderSelection converts it to mm, e.g. at Zoom 4 a
    /// handle is 8 * 0.25 = 2 mm wide.
    /// </summary>
    public const double HandleSizePx = 8;

    /// <summary>
    /// Null means nothing is selected. The box is drawn only when ShowSelectionBox is true and
    /// PreviewTransform is null.
    /// </summary>
    public static readonly StyledProperty<Rect?> SelectionBoundsMmProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, Rect?>(nameof(SelectionBoundsMm));

    /// <summary>
    /// Scale draws square handles and any other mode draws round ones. The mode also decides,
    /// through the hit tester, which handles appear.
    /// </summary>
    public static readonly StyledProperty<SelectionHandleMode> HandleModeProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, SelectionHandleMode>(nameof(HandleMode), SelectionHandleMode.Scale);

    /// <summary>Rubber-band selection rectangle (mm) while dragging an empty canvas area.</summary>
    public static readonly StyledProperty<Rect?> RubberBandRectMmProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, Rect?>(nameof(RubberBandRectMm));

    /// <summary>
    /// With the default Select no case in RenderShapePreview matches, so nothing is drawn even if
    /// both preview points are set.
    /// </summary>
    public static readonly StyledProperty<SvgCanvasTool> ShapePreviewToolProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, SvgCanvasTool>(nameof(ShapePreviewTool), SvgCanvasTool.Select);

    /// <summary>
    /// Forwarded to SvgShapeFactory.PolygonVerticesMm for polygon previews only.
    /// </summary>
    public static readonly StyledProperty<int> PolygonSidesProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, int>(nameof(PolygonSides), 5);

    /// <summary>
    /// Zero or negative gives sharp corners for rectangle and polygon previews. Rectangles clamp it
    /// to half their shorter side.
    /// </summary>
    public static readonly StyledProperty<double> ShapeCornerRadiusMmProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, double>(nameof(ShapeCornerRadiusMm), 0);

    /// <summary>
    /// The shape preview needs both this and ShapePreviewEndMm; if either is null it is skipped.
    /// </summary>
    public static readonly StyledProperty<Point?> ShapePreviewStartMmProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, Point?>(nameof(ShapePreviewStartMm));

    public static readonly StyledProperty<Point?> ShapePreviewEndMmProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, Point?>(nameof(ShapePreviewEndMm));

    /// <summary>
    /// Non-positive values are treated as 1 in Render, which avoids dividing by zero.
    /// </summary>
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, double>(nameof(Zoom), 1);

    /// <summary>While dragging: vector outlines (world mm) drawn with <see cref="PreviewTransform"/>.</summary>
    public static readonly StyledProperty<IReadOnlyList<Avalonia.Media.Geometry>?> PreviewGeometriesProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, IReadOnlyList<Avalonia.Media.Geometry>?>(nameof(PreviewGeometries));

    /// <summary>
    /// When set along with PreviewTransform, only this rectangle is drawn and PreviewGeometries is
    /// ignored.
    /// </summary>
    public static readonly StyledProperty<Rect?> PreviewBoundsMmProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, Rect?>(nameof(PreviewBoundsMm));

    /// <summary>
    /// Non-null turns on the drag preview and also hides the selection box and its handles.
    /// </summary>
    public static readonly StyledProperty<Matrix?> PreviewTransformProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, Matrix?>(nameof(PreviewTransform));

    /// <summary>
    /// Used for shape previews, handle outlines, the rubber band outline, and the selection bounds
    /// unless UseLayerColorForBounds is set.
    /// </summary>
    public static readonly StyledProperty<IBrush> AccentBrushProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, IBrush>(nameof(AccentBrush), Brushes.DodgerBlue);

    public static readonly StyledProperty<IBrush> PreviewBrushProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, IBrush>(nameof(PreviewBrush), Brushes.DodgerBlue);

    public static readonly StyledProperty<IBrush> HandleFillBrushProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, IBrush>(nameof(HandleFillBrush), Brushes.White);

    /// <summary>
    /// When true, the selection bounds are stroked with PreviewBrush instead of AccentBrush;
    /// handles keep AccentBrush.
    /// </summary>
    public static readonly StyledProperty<bool> UseLayerColorForBoundsProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, bool>(nameof(UseLayerColorForBounds));

    public static readonly StyledProperty<bool> CornerHandlesOnlyProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, bool>(nameof(CornerHandlesOnly));

    public static readonly StyledProperty<bool> ShowSelectionBoxProperty =
        AvaloniaProperty.Register<SvgSelectionLayer, bool>(nameof(ShowSelectionBox), true);

    static SvgSelectionLayer()
    {
        // Every input is listed so that any change invalidates the visual; a property left out
        // here would update without a repaint.
        AffectsRender<SvgSelectionLayer>(
            CornerHandlesOnlyProperty,
            ShowSelectionBoxProperty,
            SelectionBoundsMmProperty,
            HandleModeProperty,
            RubberBandRectMmProperty,
            ShapePreviewToolProperty,
            ShapePreviewStartMmProperty,
            ShapePreviewEndMmProperty,
            PolygonSidesProperty,
            ShapeCornerRadiusMmProperty,
            ZoomProperty,
            PreviewGeometriesProperty,
            PreviewBoundsMmProperty,
            PreviewTransformProperty,
            AccentBrushProperty,
            PreviewBrushProperty,
            HandleFillBrushProperty,
            UseLayerColorForBoundsProperty);
    }

    public SvgSelectionLayer()
    {
        // The layer only draws, so pointer input passes through to the controls beneath it.
        IsHitTestVisible = false;
    }

    public Rect? SelectionBoundsMm
    {
        get => GetValue(SelectionBoundsMmProperty);
        set => SetValue(SelectionBoundsMmProperty, value);
    }

    public SelectionHandleMode HandleMode
    {
        get => GetValue(HandleModeProperty);
        set => SetValue(HandleModeProperty, value);
    }

    public Rect? RubberBandRectMm
    {
        get => GetValue(RubberBandRectMmProperty);
        set => SetValue(RubberBandRectMmProperty, value);
    }

    public SvgCanvasTool ShapePreviewTool
    {
        get => GetValue(ShapePreviewToolProperty);
        set => SetValue(ShapePreviewToolProperty, value);
    }

    public int PolygonSides
    {
        get => GetValue(PolygonSidesProperty);
        set => SetValue(PolygonSidesProperty, value);
    }

    public double ShapeCornerRadiusMm
    {
        get => GetValue(ShapeCornerRadiusMmProperty);
        set => SetValue(ShapeCornerRadiusMmProperty, value);
    }

    public Point? ShapePreviewStartMm
    {
        get => GetValue(ShapePreviewStartMmProperty);
        set => SetValue(ShapePreviewStartMmProperty, value);
    }

    public Point? ShapePreviewEndMm
    {
        get => GetValue(ShapePreviewEndMmProperty);
        set => SetValue(ShapePreviewEndMmProperty, value);
    }

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public IReadOnlyList<Avalonia.Media.Geometry>? PreviewGeometries
    {
        get => GetValue(PreviewGeometriesProperty);
        set => SetValue(PreviewGeometriesProperty, value);
    }

    public Rect? PreviewBoundsMm
    {
        get => GetValue(PreviewBoundsMmProperty);
        set => SetValue(PreviewBoundsMmProperty, value);
    }

    public Matrix? PreviewTransform
    {
        get => GetValue(PreviewTransformProperty);
        set => SetValue(PreviewTransformProperty, value);
    }

    public bool ShowSelectionBox
    {
        get => GetValue(ShowSelectionBoxProperty);
        set => SetValue(ShowSelectionBoxProperty, value);
    }

    public bool UseLayerColorForBounds
    {
        get => GetValue(UseLayerColorForBoundsProperty);
        set => SetValue(UseLayerColorForBoundsProperty, value);
    }

    public bool CornerHandlesOnly
    {
        get => GetValue(CornerHandlesOnlyProperty);
        set => SetValue(CornerHandlesOnlyProperty, value);
    }

    public IBrush AccentBrush
    {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public IBrush PreviewBrush
    {
        get => GetValue(PreviewBrushProperty);
        set => SetValue(PreviewBrushProperty, value);
    }

    public IBrush HandleFillBrush
    {
        get => GetValue(HandleFillBrushProperty);
        set => SetValue(HandleFillBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // Example: Zoom 2 gives px = 0.5 mm, which is one screen unit; Zoom 0 falls back to px =
        // 1.
        double z = Zoom > 0 ? Zoom : 1.0;
        double px = 1.0 / z;

        // The drag preview goes first and shape previews last, so shape outlines paint over
        // everything else.
        RenderDragPreview(context, px);
        RenderSelection(context, px);
        RenderRubberBand(context, px);
        RenderShapePreview(context, px);
    }

    private void RenderShapePreview(DrawingContext context, double px)
    {
        if (ShapePreviewStartMm is not { } a || ShapePreviewEndMm is not { } b)
            return;

        // Shape preview outlines are never filled.
        var pen = new Pen(AccentBrush, px);
        switch (ShapePreviewTool)
        {
            case SvgCanvasTool.Rectangle:
            {
                // Normalizing lets the user drag in any direction and still get a positive width
                // and height.
                var rect = Normalized(a, b);
                // Example: a 10 x 4 mm rectangle with radius 5 gets min(5, 2) = 2 mm corners. A
                // negative radius takes the zero-radius branch.
                var cr = Math.Min(ShapeCornerRadiusMm, Math.Min(rect.Width, rect.Height) / 2);
                if (cr > 0)
                    context.DrawRectangle(null, pen, rect, cr, cr);
                else
                    context.DrawRectangle(null, pen, rect, 0, 0);
                break;
            }
            case SvgCanvasTool.Ellipse:
            {
                var rect = Normalized(a, b);
                // The ellipse is inscribed in the dragged rectangle, with radii of half its width
                // and half its height.
                context.DrawEllipse(null, pen, rect.Center, rect.Width / 2, rect.Height / 2);
                break;
            }
            case SvgCanvasTool.Line:
                // Lines use the raw endpoints without normalizing, so the line keeps its
                // direction.
                context.DrawLine(pen, a, b);
                break;
            case SvgCanvasTool.Polygon:
                context.DrawGeometry(null, pen, BuildPolygonGeometry(a, b, PolygonSides, ShapeCornerRadiusMm));
                break;
        }
    }

    /// <summary>
    /// Builds a closed, unfilled outline through the vertices from SvgShapeFactory. A positive
    /// radius switches to tangent points joined by arcs.
    /// </summary>
    private static Avalonia.Media.Geometry BuildPolygonGeometry(Point start, Point end, int sides, double cornerRadiusMm)
    {
        var vertices = SvgShapeFactory.PolygonVerticesMm(start, end, sides);
        var geo = new StreamGeometry();
        using var ctx = geo.Open();

        if (cornerRadiusMm <= 0)
        {
            // The false flag makes the figure unfilled. EndFigure(true) adds the closing edge back
            // to the first vertex.
            ctx.BeginFigure(vertices[0], false);
            for (int i = 1; i < vertices.Length; i++)
                ctx.LineTo(vertices[i]);
            ctx.EndFigure(true);
            return geo;
        }

        // Each corner gives the point where its incoming edge ends (TangentIn), where its outgoing
        // edge starts (TangentOut), its vertex and its radius.
        var corners = SvgShapeFactory.BuildRoundedPolygonVertices(vertices, cornerRadiusMm);
        int n = corners.Length;
        // The figure starts at corner 0's outgoing tangent. The step % n index makes the last pass
        // return to corner 0 to draw its incoming edge and arc; with 5 corners it visits 1, 2, 3,
        // 4, 0.
        ctx.BeginFigure(corners[0].TangentOut, false);
        for (int step = 1; step <= n; step++)
        {
            var c = corners[step % n];
            ctx.LineTo(c.TangentIn);
            if (c.Radius > 0)
            {
                // The arc direction is worked out for each corner from its vertex and tangents,
                // because ArcTo cannot infer which side the corner bulges.
                var sweep = SvgShapeFactory.RoundedCornerSweepClockwise(c.Vertex, c.TangentIn, c.TangentOut)
                    ? SweepDirection.Clockwise
                    : SweepDirection.CounterClockwise;
                // Uses a circular arc with no rotation, and the small-arc flag is false.
                ctx.ArcTo(c.TangentOut, new Size(c.Radius, c.Radius), 0, false, sweep);
            }
            else
            {
                // A corner whose radius came out as zero is joined with a straight segment instead
                // of an arc.
                ctx.LineTo(c.TangentOut);
            }
        }

        ctx.EndFigure(true);
        return geo;
    }

    /// <summary>
    /// Example: a = (10, 2) and b = (4, 8) give the rectangle from (4, 2) to (10, 8).
    /// </summary>
    private static Rect Normalized(Point a, Point b) =>
        new(
            new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    private void RenderDragPreview(DrawingContext context, double px)
    {
        if (PreviewTransform is not { } transform)
            return;

        // A bounds rectangle takes priority and returns early, so geometries are ignored while it
        // is set.
        if (PreviewBoundsMm is { } previewBounds)
        {
            // The transform maps the world-mm outline to its dragged position, and disposing the
            // push restores the previous transform.
            using (context.PushTransform(transform))
            {
                var previewPen = new Pen(PreviewBrush, px);
                context.DrawRectangle(null, previewPen, previewBounds);
            }

            return;
        }

        // A null or empty list draws nothing.
        if (PreviewGeometries is not { Count: > 0 } geoms)
            return;

        var pen = new Pen(PreviewBrush, px);

        using (context.PushTransform(transform))
        {
            foreach (var geo in geoms)
                context.DrawGeometry(null, pen, geo);
        }
    }

    private void RenderSelection(DrawingContext context, double px)
    {
        if (!ShowSelectionBox || SelectionBoundsMm is not { } r)
            return;

        // While a drag preview is active, the box and handles are hidden so they are not left at
        // the old position.
        if (PreviewTransform is not null)
            return;

        // The dash pattern 4, 4 alternates equal dashes and gaps starting at offset 0.
        var pen = new Pen(UseLayerColorForBounds ? PreviewBrush : AccentBrush, px)
        {
            DashStyle = new DashStyle(new double[] { 4, 4 }, 0)
        };
        context.DrawRectangle(null, pen, r);

        // Handle size in mm, so handles keep the same on-screen size at any zoom.
        double s = HandleSizePx * px;
        var handlePen = new Pen(AccentBrush, px);

        // Handle positions come from the same SelectionHandleHitTester helpers that define which
        // handles are active for the mode.
        foreach (var pos in SelectionHandleHitTester.GetActiveHandles(HandleMode, CornerHandlesOnly))
        {
            var p = SelectionHandleHitTester.GetHandlePoint(r, pos);
            if (HandleMode == SelectionHandleMode.Scale)
            {
                // The square handle is centred on its anchor point.
                var handleRect = new Rect(p.X - s / 2, p.Y - s / 2, s, s);
                context.DrawRectangle(HandleFillBrush, handlePen, handleRect);
            }
            else
            {
                // The round handle is a circle with diameter s centred on the anchor point.
                context.DrawEllipse(HandleFillBrush, handlePen, p, s / 2, s / 2);
            }
        }
    }

    private void RenderRubberBand(DrawingContext context, double px)
    {
        if (RubberBandRectMm is not { } rb)
            return;

        // The fill is always DodgerBlue at 8% opacity, whatever AccentBrush is set to; only the
        // dashed outline follows AccentBrush.
        var fill = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Colors.DodgerBlue, 0.08);
        var pen = new Pen(AccentBrush, px)
        {
            DashStyle = new DashStyle(new double[] { 4, 4 }, 0)
        };
        context.DrawRectangle(fill, pen, rb);
    }
}
