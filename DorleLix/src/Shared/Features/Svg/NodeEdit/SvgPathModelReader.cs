/*
 * Builds an editable node model from SVG path data, rectangles, circles, ellipses, polylines,
 * polygons and lines. Basic shapes become subpaths directly, and their curved parts are cubics
 * with Kappa-length handles. Path data is walked segment by segment while the code tracks the
 * current point, the subpath start and the last cubic or quadratic control for smooth shorthand.
 * Every curve ends up as a cubic whose controls are stored as handles on the neighbouring nodes.
 * Arcs go through PathArcConverter.
 */
using System;
using Avalonia;
using Svg;
using Svg.Pathing;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

public static class SvgPathModelReader
{
    /// <summary>
    /// Handle length, as a fraction of the radius, that lets one cubic closely match a quarter of a
    /// circle or ellipse; it equals 4/3·(√2 − 1).
    /// </summary>
    internal const double Kappa = 0.5522847498307936;

    public static bool CanRead(SvgElement element)
    {
        return element is SvgPath or SvgRectangle or SvgEllipse or SvgCircle or SvgPolygon or SvgLine;
    }

    /// <summary>
    /// Returns null for element types it does not handle; kinds are inferred only when a model was
    /// built.
    /// </summary>
    public static PathModel? Read(SvgElement element)
    {
        var model = element switch
        {
            SvgPath path => FromPathData(path.PathData),
            SvgRectangle rect => FromRectangle(rect),
            SvgCircle circle => FromEllipse(
                circle.CenterX.Value,
                circle.CenterY.Value,
                circle.Radius.Value,
                circle.Radius.Value),
            SvgEllipse ellipse => FromEllipse(
                ellipse.CenterX.Value,
                ellipse.CenterY.Value,
                ellipse.RadiusX.Value,
                ellipse.RadiusY.Value),
            SvgPolyline polyline => FromPoints(polyline.Points, closed: false),
            SvgPolygon polygon => FromPoints(polygon.Points, closed: true),
            SvgLine line => FromLine(line),
            _ => null
        };

        model?.InferKinds();
        return model;
    }

    private static PathModel FromLine(SvgLine line)
    {
        return new PathModel
        {
            Subpaths =
            {
                new PathSubpath
                {
                    Nodes =
                    {
                        new PathNode(new Point(line.StartX.Value, line.StartY.Value)),
                        new PathNode(new Point(line.EndX.Value, line.EndY.Value))
                    }
                }
            }
        };
    }

    /// <summary>
    /// The points are a flat list of coordinates read in x, y pairs. Fewer than four values (two
    /// points) give an empty model, and an odd trailing value is ignored. Example: eight values
    /// become four nodes.
    /// </summary>
    private static PathModel FromPoints(SvgPointCollection? points, bool closed)
    {
        var model = new PathModel();
        if (points == null || points.Count < 4)
        {
            return model;
        }

        var subpath = new PathSubpath
        {
            Closed = closed
        };

        for (var i = 0; i + 1 < points.Count; i += 2)
        {
            subpath.Nodes.Add(new PathNode(new Point(points[i].Value, points[i + 1].Value)));
        }

        // A polygon that repeats its first vertex at the end loses the copy, because closing
        // already joins back to the first node.
        if (closed && subpath.Nodes.Count > 2 &&
            PathMath.AreClose(subpath.Nodes[0].Position, subpath.Nodes[^1].Position))
        {
            subpath.Nodes.RemoveAt(subpath.Nodes.Count - 1);
        }

        model.Subpaths.Add(subpath);
        return model;
    }

    /// <summary>
    /// Places four nodes at the right, bottom, left and top extremes, in that order. Each node has
    /// handle points Kappa·radius away along the tangent. Non-positive radii give an empty model.
    /// </summary>
    private static PathModel FromEllipse(double cx, double cy, double rx, double ry)
    {
        var model = new PathModel();
        if (rx <= 0 || ry <= 0)
        {
            return model;
        }

        var kx = Kappa * rx;
        var ky = Kappa * ry;
        var subpath = new PathSubpath
        {
            Closed = true
        };

        // The handle point at cy + ky lies toward the next node at the bottom, and the one at cy −
        // ky lies toward the previous node at the top.
        subpath.Nodes.Add(new PathNode(
            new Point(cx + rx, cy),
            new Point(cx + rx, cy - ky),
            new Point(cx + rx, cy + ky)));
        subpath.Nodes.Add(new PathNode(
            new Point(cx, cy + ry),
            new Point(cx + kx, cy + ry),
            new Point(cx - kx, cy + ry)));
        subpath.Nodes.Add(new PathNode(
            new Point(cx - rx, cy),
            new Point(cx - rx, cy + ky),
            new Point(cx - rx, cy - ky)));
        subpath.Nodes.Add(new PathNode(
            new Point(cx, cy - ry),
            new Point(cx - kx, cy - ry),
            new Point(cx + kx, cy - ry)));

        model.Subpaths.Add(subpath);
        return model;
    }

    private static PathModel FromRectangle(SvgRectangle rect)
    {
        var model = new PathModel();
        var x = rect.X.Value;
        var y = rect.Y.Value;
        var width = rect.Width.Value;
        var height = rect.Height.Value;
        if (width <= 0 || height <= 0)
        {
            return model;
        }

        var rx = Math.Max(0, rect.CornerRadiusX.Value);
        var ry = Math.Max(0, rect.CornerRadiusY.Value);
        // A missing or zero corner radius takes the value of the other, and then each is capped at
        // half its side. Example: width 10, height 4, rx 3 and ry 0 give ry = 3, which is then
        // capped to rx 3, ry 2.
        if (rx <= 0 && ry > 0)
        {
            rx = ry;
        }

        if (ry <= 0 && rx > 0)
        {
            ry = rx;
        }

        rx = Math.Min(rx, width / 2);
        ry = Math.Min(ry, height / 2);

        var subpath = new PathSubpath
        {
            Closed = true
        };

        // Without rounding, the four corners are plain nodes joined by lines.
        if (rx <= 0 || ry <= 0)
        {
            subpath.Nodes.Add(new PathNode(new Point(x, y)));
            subpath.Nodes.Add(new PathNode(new Point(x + width, y)));
            subpath.Nodes.Add(new PathNode(new Point(x + width, y + height)));
            subpath.Nodes.Add(new PathNode(new Point(x, y + height)));
        }
        else
        {
            // Rounded corners use eight nodes, two per corner where a straight edge meets the arc.
            // Each node carries one handle, Kappa·r along its edge toward the corner. The edge
            // segments between nodes therefore have no handles and stay straight, while each
            // corner segment is a cubic.
            var kx = Kappa * rx;
            var ky = Kappa * ry;

            subpath.Nodes.Add(new PathNode(
                new Point(x + rx, y),
                new Point(x + rx - kx, y)));
            subpath.Nodes.Add(new PathNode(
                new Point(x + width - rx, y),
                null,
                new Point(x + width - rx + kx, y)));
            subpath.Nodes.Add(new PathNode(
                new Point(x + width, y + ry),
                new Point(x + width, y + ry - ky)));
            subpath.Nodes.Add(new PathNode(
                new Point(x + width, y + height - ry),
                null,
                new Point(x + width, y + height - ry + ky)));
            subpath.Nodes.Add(new PathNode(
                new Point(x + width - rx, y + height),
                new Point(x + width - rx + kx, y + height)));
            subpath.Nodes.Add(new PathNode(
                new Point(x + rx, y + height),
                null,
                new Point(x + rx - kx, y + height)));
            subpath.Nodes.Add(new PathNode(
                new Point(x, y + height - ry),
                new Point(x, y + height - ry + ky)));
            subpath.Nodes.Add(new PathNode(
                new Point(x, y + ry),
                null,
                new Point(x, y + ry - ky)));
        }

        model.Subpaths.Add(subpath);
        return model;
    }

    public static PathModel FromPathData(SvgPathSegmentList? pathData)
    {
        var model = new PathModel();
        if (pathData is null || pathData.Count == 0)
        {
            return model;
        }

        PathSubpath? subpath = null;
        // The current point and the subpath start are kept in float coordinates, matching the
        // points that the Svg segments supply.
        var current = new System.Drawing.PointF(0, 0);
        var subpathStart = new System.Drawing.PointF(0, 0);
        System.Drawing.PointF? previousCubicControl = null;
        System.Drawing.PointF? previousQuadControl = null;

        // Keeps any subpath with at least one node, so a lone move-to still yields a single-node
        // subpath.
        void Flush()
        {
            if (subpath is not null && subpath.Nodes.Count >= 1)
            {
                model.Subpaths.Add(subpath);
            }

            subpath = null;
        }

        // A drawing command that arrives with no open subpath, such as one after a close, starts a
        // subpath at the current point.
        PathSubpath Ensure()
        {
            if (subpath is null)
            {
                subpath = new PathSubpath();
                subpath.Nodes.Add(new PathNode(ToPoint(current)));
            }

            return subpath;
        }

        foreach (var segment in pathData)
        {
            // These are reset for every segment and copied into the previous-control fields at the
            // end. Smooth reflection therefore only uses a control from the directly preceding
            // segment of the same curve type.
            System.Drawing.PointF? nextCubicControl = null;
            System.Drawing.PointF? nextQuadControl = null;

            switch (segment)
            {
                case SvgMoveToSegment move:
                    Flush();
                    var movedTo = SvgWorkspace.SvgElementGeometryBuilder.ResolvePoint(move.End, move.IsRelative, current);
                    subpath = new PathSubpath();
                    subpath.Nodes.Add(new PathNode(ToPoint(movedTo)));
                    current = movedTo;
                    subpathStart = movedTo;
                    break;
                case SvgClosePathSegment:
                    if (subpath is not null)
                    {
                        subpath.Closed = true;
                        MergeClosingDuplicate(subpath);
                        Flush();
                    }

                    // After a close, the current point returns to the subpath start, so a
                    // following relative command is measured from there.
                    current = subpathStart;
                    break;
                case SvgLineSegment line:
                    var lineEnd = SvgWorkspace.SvgElementGeometryBuilder.ResolveLineEnd(line, current);
                    Ensure().Nodes.Add(new PathNode(ToPoint(lineEnd)));
                    current = lineEnd;
                    break;
                case SvgCubicCurveSegment cubic:
                    // A NaN first control marks the smooth form. Its control is then built by
                    // Reflect from the current point and the previous cubic's second control.
                    var firstControl = float.IsNaN(cubic.FirstControlPoint.X) || float.IsNaN(cubic.FirstControlPoint.Y)
                        ? SvgWorkspace.SvgElementGeometryBuilder.Reflect(current, previousCubicControl)
                        : SvgWorkspace.SvgElementGeometryBuilder.ResolvePoint(cubic.FirstControlPoint, cubic.IsRelative, current);
                    var secondControl = SvgWorkspace.SvgElementGeometryBuilder.ResolvePoint(cubic.SecondControlPoint, cubic.IsRelative, current);
                    var cubicEnd = SvgWorkspace.SvgElementGeometryBuilder.ResolvePoint(cubic.End, cubic.IsRelative, current);
                    AddCubic(Ensure(), ToPoint(firstControl), ToPoint(secondControl), ToPoint(cubicEnd));
                    current = cubicEnd;
                    nextCubicControl = secondControl;
                    break;
                case SvgQuadraticCurveSegment quad:
                    var controlPoint = float.IsNaN(quad.ControlPoint.X) || float.IsNaN(quad.ControlPoint.Y)
                        ? SvgWorkspace.SvgElementGeometryBuilder.Reflect(current, previousQuadControl)
                        : SvgWorkspace.SvgElementGeometryBuilder.ResolvePoint(quad.ControlPoint, quad.IsRelative, current);
                    var quadEnd = SvgWorkspace.SvgElementGeometryBuilder.ResolvePoint(quad.End, quad.IsRelative, current);
                    var quadStart = ToPoint(current);
                    var quadControl = ToPoint(controlPoint);
                    var quadEndPoint = ToPoint(quadEnd);
                    // Quadratic to cubic: both controls lie two thirds of the way from their
                    // endpoint toward the quadratic control.
                    AddCubic(
                        Ensure(),
                        PathMath.Lerp(quadStart, quadControl, 2.0 / 3.0),
                        PathMath.Lerp(quadEndPoint, quadControl, 2.0 / 3.0),
                        quadEndPoint);
                    current = quadEnd;
                    nextQuadControl = controlPoint;
                    break;
                case SvgArcSegment arc:
                    var arcEnd = SvgWorkspace.SvgElementGeometryBuilder.ResolvePoint(arc.End, arc.IsRelative, current);
                    var arcSubpath = Ensure();
                    // The arc is computed from the current point before current is moved to the
                    // arc's end.
                    var cubics = PathArcConverter.ToCubics(
                        ToPoint(current),
                        ToPoint(arcEnd),
                        arc.RadiusX,
                        arc.RadiusY,
                        arc.Angle,
                        arc.Size == SvgArcSize.Large,
                        arc.Sweep == SvgArcSweep.Positive);
                    // Null means a radius was near zero, so the arc becomes a straight line. An
                    // empty list, from coincident endpoints, adds no node.
                    if (cubics is null)
                    {
                        arcSubpath.Nodes.Add(new PathNode(ToPoint(arcEnd)));
                    }
                    else
                    {
                        foreach (var cubic in cubics)
                        {
                            AddCubic(arcSubpath, cubic.Control1, cubic.Control2, cubic.End);
                        }
                    }

                    current = arcEnd;
                    break;
            }

            previousCubicControl = nextCubicControl;
            previousQuadControl = nextQuadControl;
        }

        Flush();
        return model;
    }

    /// <summary>
    /// Keeps a handle only when it differs from its node, so degenerate controls leave that side of
    /// the segment without a handle.
    /// </summary>
    private static void AddCubic(PathSubpath subpath, Point control1, Point control2, Point end)
    {
        var last = subpath.Nodes[^1];
        if (!PathMath.AreClose(control1, last.Position))
        {
            last.HandleOut = control1;
        }

        var node = new PathNode(end);
        if (!PathMath.AreClose(control2, end))
        {
            node.HandleIn = control2;
        }

        subpath.Nodes.Add(node);
    }

    /// <summary>
    /// Drops the last node of a closed subpath when it lies on the first, and moves its incoming
    /// handle onto the first node, where the closing segment now ends.
    /// </summary>
    private static void MergeClosingDuplicate(PathSubpath subpath)
    {
        if (subpath.Nodes.Count < 2)
        {
            return;
        }

        var first = subpath.Nodes[0];
        var last = subpath.Nodes[^1];
        if (!PathMath.AreClose(first.Position, last.Position))
        {
            return;
        }

        first.HandleIn = last.HandleIn;
        subpath.Nodes.RemoveAt(subpath.Nodes.Count - 1);
    }

    private static Point ToPoint(System.Drawing.PointF point)
    {
        return new Point(point.X, point.Y);
    }
}
