/*
 * Moves node-edit path models to and from SkiaSharp paths. ToSkPath maps each node through an
 * Avalonia matrix and emits a line or a cubic depending on whether the segment has handles.
 * FromSkPath walks a Skia path's raw verbs and rebuilds subpaths of nodes. It turns quadratics and
 * conics into cubics and keeps a handle only where it differs from its node.
 */
using Avalonia;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

internal static class SkiaPathConverter
{
    /// <summary>
    /// Copies the affine part of the Avalonia matrix into Skia's row order, so x' = M11·x + M21·y +
    /// M31 becomes scaleX, skewX and transX. The perspective row is fixed to 0, 0, 1, and every
    /// value is narrowed to float.
    /// </summary>
    public static SKMatrix ToSkMatrix(Matrix matrix)
    {
        return new SKMatrix(
            (float)matrix.M11,
            (float)matrix.M21,
            (float)matrix.M31,
            (float)matrix.M12,
            (float)matrix.M22,
            (float)matrix.M32,
            0,
            0,
            1);
    }

    public static SKPath ToSkPath(PathModel model, Matrix matrix, SKPathFillType fillType)
    {
        SKPoint Map(Point point)
        {
            var mapped = matrix.Transform(point);
            return new SKPoint((float)mapped.X, (float)mapped.Y);
        }

        var path = new SKPath
        {
            FillType = fillType
        };

        foreach (var subpath in model.Subpaths)
        {
            // A subpath with fewer than two nodes has no segment and is left out.
            if (subpath.Nodes.Count < 2)
            {
                continue;
            }

            path.MoveTo(Map(subpath.Nodes[0].Position));
            for (var segment = 0; segment < subpath.SegmentCount; segment++)
            {
                var start = subpath.SegmentStart(segment);
                var end = subpath.SegmentEnd(segment);
                // A segment is a straight line only when neither side has a handle. If only one
                // handle exists, the other is taken as its node's own position.
                if (start.HandleOut == null && end.HandleIn == null)
                {
                    path.LineTo(Map(end.Position));
                }
                else
                {
                    path.CubicTo(
                        Map(start.HandleOut ?? start.Position),
                        Map(end.HandleIn ?? end.Position),
                        Map(end.Position));
                }
            }

            if (subpath.Closed)
            {
                path.Close();
            }
        }

        return path;
    }

    public static PathModel FromSkPath(SKPath path)
    {
        static Point P(SKPoint point) => new(point.X, point.Y);

        var model = new PathModel();
        PathSubpath? current = null;

        // Ends the subpath under construction. When it is closed and the last node lies within
        // 1e-5 of the first, the last node is dropped and its incoming handle moves onto the first
        // node, because the closing segment now ends there. Subpaths left with fewer than two
        // nodes are discarded.
        void Finish(bool closed)
        {
            if (current is null)
            {
                return;
            }

            if (closed)
            {
                current.Closed = true;
                var first = current.Nodes[0];
                var last = current.Nodes[^1];
                if (current.Nodes.Count > 1 && PathMath.AreClose(first.Position, last.Position, 1e-05))
                {
                    first.HandleIn = last.HandleIn;
                    current.Nodes.RemoveAt(current.Nodes.Count - 1);
                }
            }

            if (current.Nodes.Count >= 2)
            {
                model.Subpaths.Add(current);
            }

            current = null;
        }

        // A handle that coincides with its node is not stored. A cubic whose controls both sit on
        // their nodes therefore becomes a handle-free segment, which ToSkPath writes back as a
        // line.
        void AddCubic(Point c1, Point c2, Point end)
        {
            var last = current!.Nodes[^1];
            if (!PathMath.AreClose(c1, last.Position))
            {
                last.HandleOut = c1;
            }

            var node = new PathNode(end);
            if (!PathMath.AreClose(c2, end))
            {
                node.HandleIn = c2;
            }

            current.Nodes.Add(node);
        }

        using var iterator = path.CreateRawIterator();
        var points = new SKPoint[4];
        SKPathVerb verb;
        while ((verb = iterator.Next(points)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    Finish(false);
                    current = new PathSubpath();
                    current.Nodes.Add(new PathNode(P(points[0])));
                    break;
                case SKPathVerb.Line:
                    // A drawing verb can arrive with no open subpath, for example after Close; the
                    // verb's own start point then begins a new one. Lines shorter than 1e-9 are
                    // skipped.
                    current ??= StartAt(P(points[0]));
                    if (!PathMath.AreClose(current.Nodes[^1].Position, P(points[1]), 1e-09))
                    {
                        current.Nodes.Add(new PathNode(P(points[1])));
                    }
                    break;
                case SKPathVerb.Quad:
                    current ??= StartAt(P(points[0]));
                    AddQuad(P(points[1]), P(points[2]));
                    break;
                case SKPathVerb.Conic:
                    current ??= StartAt(P(points[0]));
                    // The returned array chains the quads as start, control, end, control, end and
                    // so on, so stepping by two from index 1 yields each control and end pair. A
                    // subdivision level of 2 is requested.
                    var quads = SKPath.ConvertConicToQuads(points[0], points[1], points[2], iterator.ConicWeight(), 2);
                    for (var q = 1; q + 1 < quads.Length; q += 2)
                    {
                        AddQuad(P(quads[q]), P(quads[q + 1]));
                    }
                    break;
                case SKPathVerb.Cubic:
                    current ??= StartAt(P(points[0]));
                    AddCubic(P(points[1]), P(points[2]), P(points[3]));
                    break;
                case SKPathVerb.Close:
                    Finish(true);
                    break;
            }
        }

        Finish(false);
        // Kinds are inferred only after every subpath has been finished.
        model.InferKinds();
        return model;

        // Degree elevation: a quadratic from P0 to P2 with control C equals a cubic whose controls
        // lie two thirds of the way from P0 and from P2 toward C.
        void AddQuad(Point control, Point end)
        {
            var last = current!.Nodes[^1].Position;
            AddCubic(
                PathMath.Lerp(last, control, 2.0 / 3.0),
                PathMath.Lerp(end, control, 2.0 / 3.0),
                end);
        }

        PathSubpath StartAt(Point point)
        {
            return new PathSubpath
            {
                Nodes = { new PathNode(point) }
            };
        }
    }
}
