/*
 * Turns parsed SVG elements into Avalonia geometry in millimetre canvas space, for drawing
 * outlines, hit-testing, and laying out a text editor's caret and selection.
 * ComputeDocumentToMmMatrix gives a document-to-mm matrix. Callers pass it in, and it is
 * multiplied after each element's own and ancestor transforms from ComputeSelfAndAncestorMatrix.
 * Groups are walked recursively. Their leaf shapes are either returned as separate parts or merged
 * into one NonZero GeometryGroup. Text is measured one character at a time with FormattedText, so
 * outlines, hit boxes, editor layout and caret lookup all share the same advances.
 * ReconcileTextLines is the one member that changes the SVG tree: it rewrites a text element's
 * tspans to match edited lines.
 */
using Avalonia;
using Avalonia.Media;
using Svg;
using Svg.Pathing;
using Svg.Transforms;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using PointF = System.Drawing.PointF;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Holds no state: every call recomputes from the element tree as it stands, so results follow any
/// edits to transforms or attributes made between calls.
/// </summary>
public static class SvgElementGeometryBuilder
{
    /// <summary>
    /// The viewBox branch shifts by the viewBox's min corner and then scales each axis separately.
    /// Without a usable viewBox, a positive width and height give a uniform scale of one source
    /// unit in mm. If the width or height is also non-positive, the result is identity and no unit
    /// conversion happens at all.
    /// </summary>
    public static Matrix ComputeDocumentToMmMatrix(SvgDocument svgDoc, string svgPath)
    {
        var sourceUnits = SvgFormatterHelpers.ResolveDocumentUnitType(svgDoc, svgPath);
        var viewBox = svgDoc.ViewBox;
        // A zero or negative viewBox dimension is treated as if no viewBox were set.
        if (viewBox.Width <= 0 || viewBox.Height <= 0)
        {
            if (svgDoc.Width.Value <= 0 || svgDoc.Height.Value <= 0)
                return Matrix.Identity;

            var scale = SvgFormatterHelpers.ConvertToMillimeters(1f, sourceUnits);
            return Matrix.CreateScale(scale, scale);
        }

        var userWidth = SvgFormatterHelpers.ResolveUserUnitScale(svgDoc.Width, viewBox.Width, viewBox.Width, sourceUnits);
        var userHeight = SvgFormatterHelpers.ResolveUserUnitScale(svgDoc.Height, viewBox.Height, viewBox.Height, sourceUnits);
        var userToMmX = SvgFormatterHelpers.ConvertToMillimeters(userWidth, sourceUnits);
        var userToMmY = SvgFormatterHelpers.ConvertToMillimeters(userHeight, sourceUnits);
        // Avalonia multiplies row vectors, so the translation acts before the scale. For example,
        // with a viewBox minimum of (10,20), user point (10,20) lands on the mm origin (0,0), and
        // other points are scaled from there.
        return Matrix.CreateTranslation(-viewBox.MinX, -viewBox.MinY) * Matrix.CreateScale(userToMmX, userToMmY);
    }

    /// <summary>
    /// Multiplies each local matrix on the right while climbing from the element up to the
    /// SvgDocument root (the root is excluded). The element's own transform therefore acts first
    /// and the outermost ancestor's last. Example: a child with translate(5,0) inside a group with
    /// scale(2) maps x=1 to (1+5)*2=12. The result is in document user units; callers append
    /// documentToMm themselves.
    /// </summary>
    public static Matrix ComputeSelfAndAncestorMatrix(SvgElement element)
    {
        var result = Matrix.Identity;
        SvgElement? current = element;
        while (current is not null and not SvgDocument)
        {
            result *= GetLocalMatrix(current.Transforms);
            current = current.Parent;
        }
        return result;
    }

    /// <summary>
    /// In an SVG transform list the rightmost entry acts first on a point. Walking the list from
    /// last to first and multiplying on the right reproduces that order. Example: "translate(10,0)
    /// scale(2)" maps x=1 to 1*2+10=12. A null collection gives identity.
    /// </summary>
    internal static Matrix GetLocalMatrix(SvgTransformCollection? transforms)
    {
        var result = Matrix.Identity;
        if (transforms is null)
            return result;

        for (var i = transforms.Count - 1; i >= 0; i--)
            result *= ToAvaloniaMatrix(transforms[i]);

        return result;
    }

    /// <summary>
    /// The six matrix Points are passed in order as M11, M12, M21, M22, M31, M32, which lines up
    /// with SVG's a, b, c, d, e, f. A rotation with a non-zero centre uses the centred overload.
    /// Any transform type not listed becomes identity, so it has no effect on the result.
    /// </summary>
    private static Matrix ToAvaloniaMatrix(SvgTransform transform) => transform switch
    {
        SvgMatrix matrix => new Matrix(matrix.Points[0], matrix.Points[1], matrix.Points[2], matrix.Points[3], matrix.Points[4], matrix.Points[5]),
        SvgTranslate translate => Matrix.CreateTranslation(translate.X, translate.Y),
        SvgScale scale => Matrix.CreateScale(scale.X, scale.Y),
        SvgRotate rotate when rotate.CenterX == 0 && rotate.CenterY == 0 => Matrix.CreateRotation(Matrix.ToRadians(rotate.Angle)),
        SvgRotate rotate => Matrix.CreateRotation(Matrix.ToRadians(rotate.Angle), new Point(rotate.CenterX, rotate.CenterY)),
        SvgSkew skew => Matrix.CreateSkew(Matrix.ToRadians(skew.AngleX), Matrix.ToRadians(skew.AngleY)),
        _ => Matrix.Identity
    };

    /// <summary>
    /// Builds the element's geometry with text as glyph outlines, merged into one geometry when the
    /// element is a group.
    /// </summary>
    public static Geometry? Build(SvgElement element, Matrix documentToMm)
    {
        return Build(element, documentToMm, TextShape.Outline);
    }

    /// <summary>
    /// Same outline-mode text as Build, but each leaf is returned as its own geometry instead of
    /// being merged into a group.
    /// </summary>
    public static IReadOnlyList<Geometry> BuildParts(SvgElement element, Matrix documentToMm)
    {
        return CollectParts(element, documentToMm, TextShape.Outline);
    }

    /// <summary>
    /// Per-leaf parts in which text contributes its padded layout box rather than its ink, for
    /// easier clicking.
    /// </summary>
    public static IReadOnlyList<Geometry> BuildHitParts(SvgElement element, Matrix documentToMm)
    {
        return CollectParts(element, documentToMm, TextShape.Box);
    }

    /// <summary>
    /// Per-leaf stroke bands. Leaves with no painted stroke are left out, so the list can be empty.
    /// </summary>
    public static IReadOnlyList<Geometry> BuildStrokeBandParts(SvgElement element, Matrix documentToMm)
    {
        var parts = new List<Geometry>();
        CollectStrokeBandParts(element, documentToMm, parts);
        return parts;
    }

    /// <summary>
    /// Goes depth-first through groups and follows only SvgVisualElement children. Each leaf gets
    /// its full matrix (its own and every ancestor transform, then documentToMm) baked into its
    /// points, so every part stands alone without any parent transform. Leaves whose BuildShape
    /// result is null, such as unsupported element types, are dropped.
    /// </summary>
    private static List<Geometry> CollectParts(SvgElement element, Matrix documentToMm, TextShape textShape)
    {
        var parts = new List<Geometry>();

        void Collect(SvgElement current)
        {
            if (current is SvgGroup group)
            {
                foreach (var child in group.Children.OfType<SvgVisualElement>())
                    Collect(child);
                return;
            }

            var part = BuildShape(current, ComputeSelfAndAncestorMatrix(current) * documentToMm, textShape);
            if (part is not null)
                parts.Add(part);
        }

        Collect(element);
        return parts;
    }

    /// <summary>
    /// The outer/inner boundary bands of the element's own stroke, per painted
    /// element.
    /// </summary>
    private static void CollectStrokeBandParts(SvgElement element, Matrix documentToMm, List<Geometry> parts)
    {
        // Uses the same recursion as CollectParts, but each leaf yields its stroke band instead of
        // its shape. Unstroked leaves add nothing.
        if (element is SvgGroup group)
        {
            foreach (var child in group.Children.OfType<SvgVisualElement>())
                CollectStrokeBandParts(child, documentToMm, parts);
            return;
        }

        var band = BuildLeafStrokeBand(element, documentToMm);
        if (band is not null)
            parts.Add(band);
    }

    /// <summary>
    /// One merged geometry in which text counts as its layout box, for hit-testing the whole
    /// element.
    /// </summary>
    public static Geometry? BuildHitGeometry(SvgElement element, Matrix documentToMm)
    {
        return Build(element, documentToMm, TextShape.Box);
    }

    /// <summary>
    /// Recurses through all children, not only visual ones, so text nested at any depth is found.
    /// </summary>
    public static bool ContainsText(SvgElement element)
    {
        return element is SvgTextBase || element.Children.Any(ContainsText);
    }

    /// <summary>
    /// Whether hovering the element's INTERIOR is meaningful — the overlay
    /// paints a fill.
    /// </summary>
    public static bool HasOverlayFill(SvgElement element)
    {
        // A group counts as filled if any of its visual children does.
        if (element is SvgGroup group)
            return group.Children.OfType<SvgVisualElement>().Any(HasOverlayFill);
        if (element is SvgImage)
            return false;

        // An unset fill up the whole ancestor chain counts as painted, because SVG's initial fill
        // is black. An explicit none or a fully transparent colour counts as unpainted.
        return IsPainted(ResolveInheritedPaint(element, e => e.Fill), whenUnset: true);
    }

    /// <summary>
    /// The hover-click band: the stroke's inner and outer boundary bands only.
    /// The interior is deliberately excluded — on an open (unfilled) element
    /// folding that area in makes one click ambiguous between several overlaid
    /// elements. Null when nothing is painted.
    /// </summary>
    public static Geometry? BuildStrokeBandGeometry(SvgElement element, Matrix documentToMm)
    {
        // Each leaf with a painted stroke adds its band, and the bands are combined with NonZero
        // so overlaps do not cancel out. The result is null when no leaf strokes.
        if (element is SvgGroup)
        {
            var parts = BuildStrokeBandParts(element, documentToMm);
            if (parts.Count == 0)
                return null;

            var group = new GeometryGroup { FillRule = FillRule.NonZero };
            foreach (var part in parts)
                group.Children.Add(part);
            return group;
        }

        return BuildLeafStrokeBand(element, documentToMm);
    }

    /// <summary>
    /// Unlike fill, a stroke that is unset all the way up counts as not painted. Images and
    /// non-positive widths also give null.
    /// </summary>
    private static Geometry? BuildLeafStrokeBand(SvgElement element, Matrix documentToMm)
    {
        if (element is SvgImage)
            return null;

        var strokePaint = ResolveInheritedPaint(element, e => e.Stroke);
        if (!IsPainted(strokePaint, whenUnset: false))
            return null;

        var widthUserUnits = element.StrokeWidth.Value;
        if (widthUserUnits <= 0)
            return null;

        // The outline is built with identity so widening happens in the element's own user units,
        // which is the space the stroke width is measured in. The full matrix is then attached as
        // the group's transform, so scaling stretches the band with the shape. For example,
        // stroke-width 2 under scale(3) becomes a band 6 units wide.
        var ownMatrix = Matrix.Identity;
        var outline = BuildShape(element, ownMatrix, TextShape.Outline);
        // The widened geometry covers half the pen width on each side of the outline. A null
        // outline (unsupported element) or a null widening result ends the build with null.
        var stroke = outline?.GetWidenedGeometry(BuildPen(element, widthUserUnits));
        if (stroke is null)
            return null;

        var band = new GeometryGroup
        {
            FillRule = FillRule.NonZero,
            Transform = new MatrixTransform(ComputeSelfAndAncestorMatrix(element) * documentToMm)
        };
        band.Children.Add(stroke);
        return band;
    }

    /// <summary>
    /// A pen that matches how the element is rendered — its own line cap, line
    /// join and miter limit — so the hit band does not bulge past the stroke
    /// at corners.
    /// </summary>
    private static Pen BuildPen(SvgElement element, float width)
    {
        // Caps other than round and square, including butt, map to Flat.
        var lineCap = element.StrokeLineCap switch
        {
            SvgStrokeLineCap.Round => Avalonia.Media.PenLineCap.Round,
            SvgStrokeLineCap.Square => Avalonia.Media.PenLineCap.Square,
            _ => Avalonia.Media.PenLineCap.Flat
        };
        // Joins other than round and bevel map to Miter.
        var lineJoin = element.StrokeLineJoin switch
        {
            SvgStrokeLineJoin.Round => Avalonia.Media.PenLineJoin.Round,
            SvgStrokeLineJoin.Bevel => Avalonia.Media.PenLineJoin.Bevel,
            _ => Avalonia.Media.PenLineJoin.Miter
        };

        return new Pen(Brushes.Black, width)
        {
            LineCap = lineCap,
            LineJoin = lineJoin,
            MiterLimit = element.StrokeMiterLimit > 0 ? element.StrokeMiterLimit : 10f
        };
    }

    /// <summary>
    /// Returns the first non-null value from the element upward, stopping below the document root.
    /// Null means nothing in the chain sets it, and callers choose the default through IsPainted's
    /// whenUnset.
    /// </summary>
    private static SvgPaintServer? ResolveInheritedPaint(SvgElement element, Func<SvgElement, SvgPaintServer?> selector)
    {
        SvgElement? current = element;
        while (current is not null and not SvgDocument)
        {
            var paint = selector(current);
            if (paint is not null)
                return paint;
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// A null paint falls back to whenUnset. None is detected by reference to the shared instance.
    /// A colour with alpha 0 is unpainted, and any paint server that is not a plain colour, such as
    /// a gradient, counts as painted.
    /// </summary>
    private static bool IsPainted(SvgPaintServer? paint, bool whenUnset)
    {
        if (paint is null)
            return whenUnset;
        if (ReferenceEquals(paint, SvgPaintServer.None))
            return false;
        return paint is not SvgColourServer colour || colour.Colour.A != 0;
    }

    /// <summary>
    /// Groups go through CollectParts and are merged. A leaf gets its combined self, ancestor and
    /// document matrix here.
    /// </summary>
    private static Geometry? Build(SvgElement element, Matrix documentToMm, TextShape textShape)
    {
        if (element is SvgGroup group)
            return BuildGroupGeometry(group, documentToMm, textShape);

        return BuildShape(element, ComputeSelfAndAncestorMatrix(element) * documentToMm, textShape);
    }

    /// <summary>
    /// The matrix argument is already the full element-to-mm transform. Element types not listed
    /// return null, and callers drop them.
    /// </summary>
    private static Geometry? BuildShape(SvgElement element, Matrix matrix, TextShape textShape)
    {
        return element switch
        {
            SvgPath path => BuildPathGeometry(path.PathData, matrix),
            SvgRectangle rect => BuildRectangleGeometry(rect, matrix),
            SvgCircle circle => BuildCircleGeometry(circle, matrix),
            SvgEllipse ellipse => BuildEllipseGeometry(ellipse, matrix),
            SvgLine line => BuildLineGeometry(line, matrix),
            SvgPolyline polyline => BuildPolylineGeometry(ToPoints(polyline.Points), matrix, close: false),
            SvgPolygon polygon => BuildPolylineGeometry(ToPoints(polygon.Points), matrix, close: true),
            SvgText text => BuildTextGeometry(text, matrix, textShape),
            SvgImage image => BuildImageGeometry(image, matrix),
            _ => null
        };
    }

    private static Geometry? BuildGroupGeometry(SvgGroup group, Matrix documentToMm, TextShape textShape)
    {
        // CollectParts computes each child's own matrix, so the group's transform is not applied a
        // second time here.
        var parts = CollectParts(group, documentToMm, textShape);
        if (parts.Count == 0)
            return null;

        // NonZero, not Avalonia's default EvenOdd: even/odd wipes out the
        // interior of overlapping fills and nests holes out of strokes —
        // winding combines the children the way SVG renders them.
        var geometry = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var part in parts)
            geometry.Children.Add(part);
        return geometry;
    }

    /// <summary>
    /// Tracks the current point in untransformed user units and transforms only the points it
    /// emits, so relative offsets are added in user space before any scaling. Line, curve and arc
    /// segments that come while no figure is open are skipped. Every figure is marked filled. A new
    /// moveto ends the previous figure unclosed. Null or empty data gives an empty StreamGeometry
    /// rather than null.
    /// </summary>
    private static Geometry? BuildPathGeometry(SvgPathSegmentList pathData, Matrix matrix)
    {
        var geometry = new StreamGeometry();
        if (pathData is null || pathData.Count == 0)
            return geometry;

        using var context = geometry.Open();
        var hasFigure = false;
        var current = new PointF(0, 0);
        var subpathStart = new PointF(0, 0);
        // These hold the previous segment's second cubic control and its quadratic control, which
        // smooth S/T shorthands reflect. The per-segment locals start null, so any other segment
        // type clears them.
        var lastCubicControl = (PointF?)null;
        var lastQuadraticControl = (PointF?)null;

        foreach (var seg in pathData)
        {
            (PointF first, PointF? second)? cubicControls = null;
            PointF? quadraticControl = null;

            switch (seg)
            {
                case SvgMoveToSegment moveTo:
                {
                    // A relative moveto is measured from the current point. For the first segment
                    // that point is (0,0).
                    var end = ResolvePoint(moveTo.End, moveTo.IsRelative, current);
                    if (hasFigure)
                        context.EndFigure(false);
                    context.BeginFigure(TransformPoint(end, matrix), isFilled: true);
                    hasFigure = true;
                    current = end;
                    subpathStart = end;
                    break;
                }
                case SvgClosePathSegment:
                    if (hasFigure)
                    {
                        context.EndFigure(isClosed: true);
                        hasFigure = false;
                    }
                    // After Z the current point returns to the subpath start, so a following
                    // relative segment is measured from there.
                    current = subpathStart;
                    break;
                case SvgLineSegment line:
                    if (!hasFigure)
                        break;
                    var lineEnd = ResolveLineEnd(line, current);
                    context.LineTo(TransformPoint(lineEnd, matrix));
                    current = lineEnd;
                    break;
                case SvgCubicCurveSegment cubic:
                    if (!hasFigure)
                        break;
                    // A NaN first control marks a smooth cubic. Its control is the previous second
                    // control reflected through the current point, or the current point itself
                    // when the previous segment was not a cubic. Example: current (10,10) and
                    // previous control (8,6) give (12,14).
                    var firstControl = double.IsNaN(cubic.FirstControlPoint.X) || double.IsNaN(cubic.FirstControlPoint.Y)
                        ? Reflect(current, lastCubicControl)
                        : ResolvePoint(cubic.FirstControlPoint, cubic.IsRelative, current);
                    var secondControl = ResolvePoint(cubic.SecondControlPoint, cubic.IsRelative, current);
                    var cubicEnd = ResolvePoint(cubic.End, cubic.IsRelative, current);
                    context.CubicBezierTo(TransformPoint(firstControl, matrix), TransformPoint(secondControl, matrix), TransformPoint(cubicEnd, matrix));
                    current = cubicEnd;
                    // Only the second control is kept, because the next smooth cubic reflects that
                    // one.
                    cubicControls = (secondControl, (PointF?)null);
                    break;
                case SvgQuadraticCurveSegment quadratic:
                    if (!hasFigure)
                        break;
                    // A NaN control marks a smooth quadratic, and it is reflected from the
                    // previous quadratic control in the same way as the cubic case.
                    var control = double.IsNaN(quadratic.ControlPoint.X) || double.IsNaN(quadratic.ControlPoint.Y)
                        ? Reflect(current, lastQuadraticControl)
                        : ResolvePoint(quadratic.ControlPoint, quadratic.IsRelative, current);
                    var quadraticEnd = ResolvePoint(quadratic.End, quadratic.IsRelative, current);
                    context.QuadraticBezierTo(TransformPoint(control, matrix), TransformPoint(quadraticEnd, matrix));
                    current = quadraticEnd;
                    quadraticControl = control;
                    break;
                case SvgArcSegment arc:
                {
                    if (!hasFigure)
                        break;
                    var arcEnd = ResolvePoint(arc.End, arc.IsRelative, current);
                    // The arc is turned into points by ArcFlattener in user space, and each point
                    // is transformed and joined with a line. This keeps the arc right under
                    // non-uniform scale or skew, which a transformed centre and radius would not.
                    foreach (var flattened in ArcFlattener.Flatten(current, arcEnd, arc.RadiusX, arc.RadiusY, arc.Angle, arc.Size, arc.Sweep))
                        context.LineTo(TransformPoint(flattened, matrix));
                    current = arcEnd;
                    break;
                }
            }

            // Runs after every segment, so a stored control survives only into the very next
            // segment.
            lastCubicControl = cubicControls?.first;
            lastQuadraticControl = quadraticControl;
        }

        // The last figure is left unclosed unless a Z already ended it.
        if (hasFigure)
            context.EndFigure(isClosed: false);

        return geometry;
    }

    /// <summary>
    /// Example: current (5,5) and raw (2,-1) resolve to (7,4) when relative, and stay (2,-1) when
    /// absolute.
    /// </summary>
    internal static PointF ResolvePoint(PointF raw, bool isRelative, PointF current)
    {
        if (!isRelative)
            return raw;
        return new PointF(current.X + raw.X, current.Y + raw.Y);
    }

    /// <summary>
    /// h/H/v/V carry a single coordinate: the other axis is the current point.
    /// </summary>
    internal static PointF ResolveLineEnd(SvgLineSegment line, PointF current)
    {
        // A NaN Y marks a horizontal line and a NaN X marks a vertical one. Example: a relative h
        // 3 from (5,5) ends at (8,5), and an absolute V 2 from (5,5) ends at (5,2).
        var end = line.End;
        if (float.IsNaN(end.Y))
        {
            var x = line.IsRelative ? current.X + end.X : end.X;
            return new PointF(x, current.Y);
        }
        if (float.IsNaN(end.X))
        {
            var y = line.IsRelative ? current.Y + end.Y : end.Y;
            return new PointF(current.X, y);
        }
        return ResolvePoint(end, line.IsRelative, current);
    }

    /// <summary>
    /// With no previous control, the reflected point is the current point itself, which makes the
    /// smooth segment's first handle zero-length.
    /// </summary>
    internal static PointF Reflect(PointF current, PointF? previousControl)
    {
        if (previousControl is not { } control)
            return current;
        return new PointF(2 * current.X - control.X, 2 * current.Y - control.Y);
    }

    /// <summary>
    /// The four corners run clockwise from the top-left in user space, forming one closed, filled
    /// figure.
    /// </summary>
    private static Geometry BuildRectangleGeometry(SvgRectangle rect, Matrix matrix)
    {
        var x = rect.X.Value;
        var y = rect.Y.Value;
        var width = rect.Width.Value;
        var height = rect.Height.Value;

        var points = new[]
        {
            new PointF(x, y),
            new PointF(x + width, y),
            new PointF(x + width, y + height),
            new PointF(x, y + height)
        };
        return BuildPolylineGeometry(points, matrix, close: true);
    }

    /// <summary>
    /// The image is represented by its placement rectangle only; its pixels play no part.
    /// </summary>
    private static Geometry BuildImageGeometry(SvgImage image, Matrix matrix)
    {
        var x = image.X.Value;
        var y = image.Y.Value;
        var width = image.Width.Value;
        var height = image.Height.Value;

        var points = new[]
        {
            new PointF(x, y),
            new PointF(x + width, y),
            new PointF(x + width, y + height),
            new PointF(x, y + height)
        };
        return BuildPolylineGeometry(points, matrix, close: true);
    }

    private static Geometry BuildCircleGeometry(SvgCircle circle, Matrix matrix)
    {
        return BuildEllipseFigure(circle.CenterX.Value, circle.CenterY.Value, circle.Radius.Value, circle.Radius.Value, matrix);
    }

    private static Geometry BuildEllipseGeometry(SvgEllipse ellipse, Matrix matrix)
    {
        return BuildEllipseFigure(ellipse.CenterX.Value, ellipse.CenterY.Value, ellipse.RadiusX.Value, ellipse.RadiusY.Value, matrix);
    }

    /// <summary>
    /// The ellipse is approximated by a 32-sided polygon starting at (centerX+radiusX, centerY).
    /// The vertices lie on the curve, so edge midpoints fall slightly inside it: for a radius of
    /// 10, a chord midpoint sits about 9.95 from the centre.
    /// </summary>
    private static Geometry BuildEllipseFigure(float centerX, float centerY, float radiusX, float radiusY, Matrix matrix)
    {
        const int segments = 32;
        var points = new PointF[segments];
        for (var i = 0; i < segments; i++)
        {
            var angle = 2 * Math.PI * i / segments;
            points[i] = new PointF(
                centerX + radiusX * (float)Math.Cos(angle),
                centerY + radiusY * (float)Math.Sin(angle));
        }
        return BuildPolylineGeometry(points, matrix, close: true);
    }

    /// <summary>
    /// The flat list alternates x and y. A trailing unpaired value is ignored, so five values yield
    /// two points.
    /// </summary>
    private static List<PointF> ToPoints(SvgPointCollection points)
    {
        var result = new List<PointF>(points.Count / 2);
        for (var i = 0; i + 1 < points.Count; i += 2)
            result.Add(new PointF(points[i].Value, points[i + 1].Value));
        return result;
    }

    /// <summary>
    /// A two-point open figure encloses no area, so it is hit only through its stroke band.
    /// </summary>
    private static Geometry BuildLineGeometry(SvgLine line, Matrix matrix)
    {
        var points = new[]
        {
            new PointF(line.StartX.Value, line.StartY.Value),
            new PointF(line.EndX.Value, line.EndY.Value)
        };
        return BuildPolylineGeometry(points, matrix, close: false);
    }

    /// <summary>
    /// What part of the text the click geometry covers. The glyph outline is the
    /// ink — ideal for drawing, too fine for clicking a pixel-art font.
    /// </summary>
    private enum TextShape
    {
        /// <summary>The glyph outlines — the ink the renderer draws.</summary>
        Outline,
        /// <summary>The run's layout rectangle: anywhere within its advance box.</summary>
        Box
    }

    /// <summary>
    /// Runs come in document order, and space-only runs are included so their widths still move
    /// later runs along. Each run's end position is passed to the next run when both resolve to the
    /// same x source. No runs gives an empty StreamGeometry, and a single piece is returned without
    /// a wrapping group.
    /// </summary>
    private static Geometry BuildTextGeometry(SvgText text, Matrix matrix, TextShape shape)
    {
        var pieces = new List<Geometry>();
        SvgElement? continuedAcross = null;
        double previousEnd = 0;

        foreach (var (run, content) in EnumerateTextRuns(text, includeSpaces: true))
        {
            // text/tspan/tspan shares ONE x origin (resvg "end" testdata):
            // the restart of a nested run must CONTINUE the block, or it is
            // measured from the block start and the pieces overlap.
            var xSource = ResolveXSource(run);
            // Example: text x=10 holding "ab" (width 12) and then a tspan with no x. Both resolve
            // to the text element, so the tspan starts at 22 rather than 10.
            double? continueAt = ReferenceEquals(xSource, continuedAcross) ? previousEnd : null;
            continuedAcross = xSource;
            var piece = BuildTextRunGeometry(run, content, matrix, shape, continueAt, out previousEnd);
            if (piece is not null)
                pieces.Add(piece);
        }

        if (pieces.Count == 0)
            return new StreamGeometry();
        if (pieces.Count == 1)
            return pieces[0];

        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var piece in pieces)
            group.Children.Add(piece);
        return group;
    }

    /// <summary>
    /// A run lays out on a continuous x axis: its own x is a START, and when it
    /// has no x of its own it continues where the previous run ended.
    /// Text renders through Avalonia's shaper.
    /// </summary>
    private static Geometry? BuildTextRunGeometry(SvgTextBase run, string content, Matrix matrix,
        TextShape shape, double? continueAt, out double end)
    {
        // x and y come from the nearest text ancestor that sets them. The width is the sum of
        // per-character advances, with no kerning between characters.
        var x = ResolveRunCoordinate(run, e => e.X);
        var y = ResolveRunCoordinate(run, e => e.Y);
        var (typeface, fontSize) = ResolveRunTypeface(run);
        var advances = GlyphAdvances(content, typeface, fontSize);
        var width = advances.Sum();

        // Anchoring applies only when the run starts fresh; a continued run ignores text-anchor.
        // Example: x=50 and width 20 give a left of 40 with middle and 30 with end.
        var left = continueAt ?? run.TextAnchor switch
        {
            SvgTextAnchor.Middle => x - width / 2,
            SvgTextAnchor.End => x - width,
            _ => x
        };
        // The end is set before the whitespace check, so blank runs still move the following run
        // along even though they produce no geometry.
        end = left + width;
        if (string.IsNullOrWhiteSpace(content))
            return null;
        if (shape == TextShape.Box)
            return BuildTextRunBoxGeometry(run, content, typeface, fontSize, width, left, y, matrix);

        return BuildGlyphOutlineGeometry(content, advances, typeface, fontSize, left, y, matrix);
    }

    /// <summary>
    /// Per-glyph outlines, one character at a time, each placed at the pen
    /// position its preceding advances put it.
    /// </summary>
    private static Geometry? BuildGlyphOutlineGeometry(string content, double[] advances,
        Typeface typeface, float fontSize, double left, float y, Matrix matrix)
    {
        // Glyph geometry stays in user space, and the full matrix is attached as the group's
        // transform rather than baked into the points. The result is null when every character is
        // whitespace.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        var penX = left;
        for (var i = 0; i < content.Length; i++)
        {
            // The layout advance of a whitespace glyph is its full shaped
            // width, so blank pixels would catch clicks aimed at the
            // surrounding glyphs — skip them, keep the gap.
            if (!char.IsWhiteSpace(content[i]))
            {
                var glyph = new FormattedText(content[i].ToString(), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black);
                // FormattedText geometry is placed from the top-left of its layout box.
                // Subtracting Baseline puts the glyph's baseline on the SVG y coordinate.
                var part = glyph.BuildGeometry(new Point(penX, y - glyph.Baseline));
                if (part is not null)
                    group.Children.Add(part);
            }

            // Whitespace still advances the pen, so the gap it leaves is kept.
            penX += advances[i];
        }

        if (group.Children.Count == 0)
            return null;
        group.Transform = new MatrixTransform(matrix);
        return group;
    }

    /// <summary>
    /// The run's layout rectangle in SVG user space, at the same
    /// x/y -> baseline origin the glyph geometry is placed with.
    /// </summary>
    private static Geometry? BuildTextRunBoxGeometry(SvgTextBase run, string content,
        Typeface typeface, float fontSize, double width, double left, float y, Matrix matrix)
    {
        // The whole run is shaped at once so its ink bounds can be taken. The box then extends to
        // at least the summed advance width.
        var formatted = new FormattedText(content, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black);
        // Spaces have empty pixel geometry, so their pixel bounds say nothing —
        // the reported advance width is still the space's true layout box.
        var bounds = formatted.BuildGeometry(new Point(left, y - formatted.Baseline))?.Bounds;
        // When there is no ink, the fallback box starts about 0.8 font sizes above the baseline.
        // Example: at font size 10 it spans from y-8 for formatted.Height.
        var bearing = bounds is { Width: > 0, Height: > 0 }
            ? bounds.Value
            : new Rect(left, y - fontSize * 0.8, width, formatted.Height);
        // A hair beyond the reported extents, so a click on the rightmost
        // glyph's last column still registers.
        var pad = fontSize * 0.025;
        // Example: at font size 10 the pad is 0.25, so the right edge is the larger of the ink
        // right and left+width, plus 0.25.
        var right = Math.Max(bearing.Right, left + width) + pad;
        var padLeft = bearing.Left - pad;
        bearing = new Rect(padLeft, bearing.Top - pad, right - padLeft, bearing.Height + 2 * pad);
        // A stroked run paints its stroke centered on the advance-box edge
        // (SVG stroke geometry) — the painted box must be clickable all the
        // way out, or the band around reads as a miss.
        if (run.Stroke is not null && !ReferenceEquals(run.Stroke, SvgPaintServer.None) && run.StrokeWidth.Value > 0)
            bearing = bearing.Inflate(run.StrokeWidth.Value / 2d);
        if (bearing.Width <= 0 || bearing.Height <= 0)
            return null;
        // Unlike the glyph outlines, the box corners are baked through the matrix, so the result
        // needs no transform.
        return BuildPolylineGeometry(new[]
        {
            new PointF((float)bearing.Left, (float)bearing.Top),
            new PointF((float)bearing.Right, (float)bearing.Top),
            new PointF((float)bearing.Right, (float)bearing.Bottom),
            new PointF((float)bearing.Left, (float)bearing.Bottom)
        }, matrix, close: true);
    }

    /// <summary>
    /// The font a text run renders with, the same approximation
    /// <see cref="BuildTextRunGeometry"/> draws with.
    /// </summary>
    private static (Typeface Typeface, float FontSize) ResolveRunTypeface(SvgTextBase run)
    {
        // A non-positive font size falls back to 16. Oblique is treated as italic, and the
        // typeface is passed through SvgFontFaces.WithoutSimulations before use.
        var fontSize = run.FontSize.Value > 0 ? run.FontSize.Value : 16f;
        var italic = run.FontStyle is SvgFontStyle.Italic or SvgFontStyle.Oblique;
        var weight = SvgFontResolver.ToFontWeight(run.FontWeight);
        var typeface = SvgFontFaces.WithoutSimulations(new Typeface(SvgFontResolver.EffectiveFamily(run.FontFamily),
            italic ? FontStyle.Italic : FontStyle.Normal, weight));
        return (typeface, fontSize);
    }

    /// <summary>
    /// Gives callers the style and weight of the typeface actually used for layout, after
    /// resolution.
    /// </summary>
    public static (FontStyle Style, FontWeight Weight) ResolveRunFontFace(SvgTextBase run)
    {
        var typeface = ResolveRunTypeface(run).Typeface;
        return (typeface.Style, typeface.Weight);
    }

    /// <summary>
    /// The text editor's anchored caret and selection targets, in the same
    /// shaper space <see cref="BuildTextRunGeometry"/> renders: the whole run's
    /// content block (its own x/y plus every owned tspan line) and the matrix
    /// from that space to document mm.
    /// </summary>
    public static (Rect TextSpaceRect, Matrix DocumentMatrix, double FontSizeMm) ComputeTextEditorLayout(
        SvgTextBase run, string content, Matrix documentToMm)
    {
        // The block is as wide as its widest line and is anchored by that width. The top is y
        // minus the "M" probe's baseline. The third value is the resolved font size in the run's
        // own units; the matrix is not applied to it.
        var x = ResolveRunCoordinate(run, e => e.X);
        var y = ResolveRunCoordinate(run, e => e.Y);
        var (typeface, fontSize) = ResolveRunTypeface(run);
        var lines = SplitEditorLines(content);
        var probe = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, fontSize, Brushes.Black);
        // Empty lines count as width 0.
        var maxWidth = lines.Count == 0
            ? 0
            : lines.Max(line => string.IsNullOrEmpty(line) ? 0 : UnkernedWidth(line, typeface, fontSize));
        var left = run.TextAnchor switch
        {
            SvgTextAnchor.Middle => x - maxWidth / 2,
            SvgTextAnchor.End => x - maxWidth,
            _ => x
        };
        var top = y - probe.Baseline;
        // The height is one "M" probe height per line, with at least one line. Example: three
        // lines at probe height 12 give 36.
        var height = probe.Height * Math.Max(1, lines.Count);
        return (new Rect(left, top, maxWidth, height), SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(run) * documentToMm, fontSize);
    }

    /// <summary>
    /// The block's line-advance height in the run's own shaper space — the
    /// extra tspan rows produced by a newline are this tall.
    /// </summary>
    public static double ComputeLineHeightLocal(SvgTextBase run)
    {
        // The height of a shaped "M" is used. If shaping throws, it falls back to 1.2 times the
        // font size, so 16 gives 19.2.
        var (typeface, fontSize) = ResolveRunTypeface(run);
        try
        {
            var probe = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, fontSize, Brushes.Black);
            return probe.Height;
        }
        catch
        {
            return fontSize * 1.2;
        }
    }

    /// <summary>
    /// Canvas mm -> the string index the text caret should move to: picks the
    /// line that is hit, then walks that line's per-glyph advances and snaps to
    /// the nearer glyph edge.
    /// </summary>
    public static int CaretIndexAt(SvgTextBase run, string content, Matrix documentToMm,
        Point canvasMm, double offsetX, double offsetY)
    {
        // The canvas point, minus the given offsets, is mapped into the run's local space through
        // the inverted full matrix. Empty content or a matrix that cannot be inverted returns
        // index 0.
        if (string.IsNullOrEmpty(content))
            return 0;

        var lines = SplitEditorLines(content);
        var x = ResolveRunCoordinate(run, e => e.X);
        var y = ResolveRunCoordinate(run, e => e.Y);
        var (typeface, fontSize) = ResolveRunTypeface(run);
        var overall = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(run) * documentToMm;
        if (!overall.TryInvert(out var inverse))
            return 0;
        var local = inverse.Transform(new Point(canvasMm.X - offsetX, canvasMm.Y - offsetY));

        var lineIndex = 0;
        if (lines.Count > 1)
        {
            var probe = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, fontSize, Brushes.Black);
            var lineHeight = probe.Height;
            var firstLineTop = y - probe.Baseline;
            lineIndex = Math.Clamp((int)Math.Floor((local.Y - firstLineTop) / lineHeight), 0, lines.Count - 1);
        }
        var line = lines[lineIndex];
        var advances = GlyphAdvances(line, typeface, fontSize);
        var lineWidth = 0d;
        foreach (var width in advances)
            lineWidth += width;
        double left = run.TextAnchor switch
        {
            SvgTextAnchor.Middle => x - lineWidth / 2,
            SvgTextAnchor.End => x - lineWidth,
            _ => x
        };
        // Each line is anchored by its own width here, using the same advances
        // BuildTextRunGeometry sums.
        var xRel = local.X - left;
        var column = 0;
        if (xRel > 0)
        {
            var prefix = 0d;
            column = line.Length;
            for (var i = 0; i < advances.Length; i++)
            {
                var next = prefix + advances[i];
                // The caret snaps to the nearer edge of glyph i by comparing against its midpoint.
                // Example: with advances [6,8], xRel 4 passes glyph 0's midpoint 3 and falls
                // before glyph 1's midpoint 10, giving column 1. Past every midpoint the column is
                // the line length, and xRel at or before 0 gives column 0.
                if (xRel < (prefix + next) / 2)
                {
                    column = i;
                    break;
                }
                prefix = next;
            }
        }

        var absoluteIndex = 0;
        // Each earlier line adds its length plus one for the newline that separated it.
        for (var i = 0; i < lineIndex; i++)
            absoluteIndex += lines[i].Length + 1;
        return absoluteIndex + column;
    }

    /// <summary>
    /// Yields each piece of text paired with the element that owns it. Content nodes and tspans are
    /// taken in node order. An element with no nodes and no children yields its Content string.
    /// Child text elements not found among the nodes are appended last, so none is skipped.
    /// </summary>
    internal static IEnumerable<(SvgTextBase Run, string Content)> EnumerateTextRuns(SvgTextBase element,
        bool includeSpaces = false)
    {
        // Content nodes in document order, with tspan children in their own
        // document position — a tspan that sits before the text node must
        // not render after it.
        foreach (var node in element.Nodes)
        {
            if (node is SvgContentNode content && IsRunContent(content.Content, includeSpaces))
                yield return (element, content.Content);
            else if (node is SvgTextBase span && element.Children.Contains(span))
            {
                foreach (var run in EnumerateTextRuns(span, includeSpaces))
                    yield return run;
            }
        }
        if (element.Nodes.Count == 0 && element.Children.Count == 0 && IsRunContent(element.Content, includeSpaces))
            yield return (element, element.Content);
        foreach (var child in element.Children.OfType<SvgTextBase>())
        {
            if (element.Nodes.Contains(child))
                continue;
            foreach (var run in EnumerateTextRuns(child, includeSpaces))
                yield return run;
        }
    }

    /// <summary>
    /// Non-whitespace text always counts. With includeSpaces, a whitespace-only string without a
    /// line break, such as " " between two tspans, also counts. A string like "\n  " never does,
    /// and null or empty never does.
    /// </summary>
    private static bool IsRunContent(string? content, bool includeSpaces)
        => !string.IsNullOrWhiteSpace(content)
           || (includeSpaces && !string.IsNullOrEmpty(content) && content.IndexOfAny(new[] { '\n', '\r' }) < 0);

    /// <summary>
    /// The text element whose x/y the whole text block shares: climb while the
    /// ancestor sets no x of its own — whichever tspan put the newline in still
    /// aligns at the block origin (resvg "end" testdata).
    /// </summary>
    private static SvgElement ResolveXSource(SvgTextBase run)
    {
        // Stops at the first text element that sets x, or at the topmost text element. Example: in
        // text x=10 containing tspan containing tspan, where neither tspan sets x, the innermost
        // tspan resolves to the text element.
        SvgElement element = run;
        while (element is SvgTextBase text
               && (text.X is null || text.X.Count == 0)
               && element.Parent is SvgTextBase parent)
        {
            element = parent;
        }
        return element;
    }

    /// <summary>
    /// x/y are inherited wholesale down an SVG text tree and a tspan without one
    /// keeps its parent's: the nearest ancestor that sets the given coordinate.
    /// </summary>
    internal static float ResolveRunCoordinate(SvgTextBase run, Func<SvgTextBase, SvgUnitCollection?> coordinates)
    {
        // Only the first value of the list is used, and only SvgTextBase ancestors are checked. If
        // none sets the coordinate, the result is 0.
        SvgElement? current = run;
        while (current is SvgTextBase text)
        {
            var value = coordinates(text);
            if (value is not null && value.Count > 0)
                return value[0].Value;
            current = current.Parent;
        }
        return 0;
    }

    /// <summary>
    /// Each point is transformed as it is added. An empty list gives an empty geometry, and close
    /// decides whether the figure is closed.
    /// </summary>
    private static Geometry BuildPolylineGeometry(IReadOnlyList<PointF> points, Matrix matrix, bool close)
    {
        var geometry = new StreamGeometry();
        if (points.Count == 0)
            return geometry;

        using var context = geometry.Open();
        context.BeginFigure(TransformPoint(points[0], matrix), isFilled: true);
        for (var i = 1; i < points.Count; i++)
            context.LineTo(TransformPoint(points[i], matrix));
        context.EndFigure(close);
        return geometry;
    }

    private static Point TransformPoint(PointF point, Matrix matrix) => matrix.Transform(new Point(point.X, point.Y));

    /// <summary>
    /// CRLF is normalised first, then any lone CR, so "a\r\nb\rc" gives [a, b, c]. Null gives a
    /// single empty line, and a trailing newline gives a trailing empty line.
    /// </summary>
    private static List<string> SplitEditorLines(string content) =>
        (content ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

    /// <summary>
    /// Drops the container's direct text so that only its line tspans carry content after
    /// reconciliation.
    /// </summary>
    private static void ClearOwnTextContent(SvgText container)
    {
        container.Content = null;
        container.Nodes.Clear();
    }

    /// <summary>
    /// Rewrites the content-node tspans (the editor's multi-line model) to match
    /// the edited lines, preserving node styles and positions where they line up;
    /// tspans beyond the new line count are removed. Returns the shaper-space
    /// run for each line (the container itself when fewer than two lines remain).
    /// </summary>
    public static IReadOnlyList<SvgTextBase> ReconcileTextLines(SvgText container, IReadOnlyList<SvgTextBase> currentLines,
        IReadOnlyList<string> newLines)
    {
        // With one line or none, the first current run takes the text and the rest are removed
        // from the container. currentLines must hold at least one entry, because index 0 is read
        // unconditionally.
        if (newLines.Count <= 1)
        {
            var first = currentLines[0];
            foreach (var extra in currentLines.Skip(1))
                container.Children.Remove(extra);
            first.Text = newLines.Count == 0 ? string.Empty : newLines[0];
            return new[] { first };
        }

        // The base x, base y and line height are read from the first line before the container's
        // content is cleared.
        var baseX = ResolveRunCoordinate(currentLines[0], e => e.X);
        double baseY = ResolveRunCoordinate(currentLines[0], e => e.Y);
        var lineHeight = ComputeLineHeightLocal(currentLines[0]);
        ClearOwnTextContent(container);
        var result = new List<SvgTextBase>(newLines.Count);
        for (var i = 0; i < newLines.Count; i++)
        {
            SvgTextBase line;
            // An existing tspan at the same index is reused. The container itself is never reused,
            // because its own text was just cleared. A reused line that has y but no x gets the
            // base x so it restarts at the block origin. Its y becomes the base that new lines
            // stack below.
            if (i < currentLines.Count && !ReferenceEquals(currentLines[i], container))
            {
                line = currentLines[i];
                line.Text = newLines[i];
                if (line.X.Count == 0 && line.Y.Count > 0)
                    line.X = new SvgUnitCollection { new(SvgUnitType.User, baseX) };
                baseY = ResolveRunCoordinate(line, e => e.Y);
            }
            else
            {
                // Example: with base y 20 and line height 19.2, two new lines land at 39.2 and
                // 58.4.
                var y = i == 0 ? baseY : baseY + lineHeight;
                line = new SvgTextSpan
                {
                    X = new SvgUnitCollection { new(SvgUnitType.User, baseX) },
                    Y = new SvgUnitCollection { new(SvgUnitType.User, (float)y) },
                    Text = newLines[i]
                };
                container.Children.Add(line);
                baseY = y;
            }
            result.Add(line);
        }

        // Tspans beyond the new line count are removed, but the container itself is always kept.
        for (var i = newLines.Count; i < currentLines.Count; i++)
            if (!ReferenceEquals(currentLines[i], container))
                container.Children.Remove(currentLines[i]);
        return result;
    }

    /// <summary>
    /// Each character is shaped on its own, and WidthIncludingTrailingWhitespace gives spaces their
    /// full advance. Kerning and ligatures between characters are not applied, which keeps drawing,
    /// boxes and caret positions in agreement.
    /// </summary>
    private static double[] GlyphAdvances(string content, Typeface typeface, float fontSize)
    {
        var advances = new double[content.Length];
        for (var i = 0; i < content.Length; i++)
        {
            var glyph = new FormattedText(content[i].ToString(), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black);
            advances[i] = glyph.WidthIncludingTrailingWhitespace;
        }
        return advances;
    }

    /// <summary>
    /// The sum of per-character advances, the same unkerned width BuildTextRunGeometry uses for a
    /// run.
    /// </summary>
    private static double UnkernedWidth(string content, Typeface typeface, float fontSize)
    {
        var width = 0d;
        foreach (var advance in GlyphAdvances(content, typeface, fontSize))
            width += advance;
        return width;
    }
}
