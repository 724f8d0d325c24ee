using System.Collections.Generic;
using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

/// <summary>
/// Result of a canvas hit test. For Node/Handle hits the node and side are set; for a Segment
/// hit the segment and curve parameter t are set. "What is under the cursor" belongs to the
/// model, not to input handling - the tool maps this to an intent and calls a session.
///
/// Canvas-space radius policy (design doc 0152/0153 Q5): a constant hit radius in CANVAS units
/// is passed in, so handles stay grabbable while the app zooms the canvas. Document-unit radii
/// do not work here - model units can be femtometres.
/// </summary>
public readonly record struct NodeHit(
    NodeHitKind Kind,
    PathNode? Node = null,
    HandleSide Side = HandleSide.Out,
    SegmentRef Segment = default,
    double T = 0);

public static class PathNodeHitTester
{
    /// <summary>
    /// Handles drawn for the current selection. A selected anchor shows BOTH of its handles
    /// whatever its kind. An unselected anchor shows its in-handle when the preceding anchor is
    /// selected and its out-handle when the following anchor is selected - the handles on the
    /// segments that touch the selection. <paramref name="selected"/> is a live view
    /// (NodeEditSession), not a snapshot - it changes on every move.
    /// </summary>
    public static IEnumerable<(PathNode Node, HandleSide Side)> VisibleHandles(PathModel model, IReadOnlySet<PathNode> selected)
    {
        foreach (var subpath in model.Subpaths)
        {
            for (var i = 0; i < subpath.Nodes.Count; i++)
            {
                var n = subpath.Nodes[i];
                // A selected anchor yields both of its existing handles and skips the neighbour
                // checks below.
                if (selected.Contains(n))
                {
                    if (n.HandleIn != null) yield return (n, HandleSide.In);
                    if (n.HandleOut != null) yield return (n, HandleSide.Out);
                    continue;
                }
                // Unselected anchor: only the handle on a segment shared with a selected
                // neighbour, so the user can still reach the bend of that segment.
                if (n.HandleIn != null)
                {
                    // A null neighbour means there is no anchor on that side, and nothing is
                    // yielded.
                    var p = subpath.Previous(i);
                    if (p != null && selected.Contains(p)) yield return (n, HandleSide.In);
                }

                if (n.HandleOut != null)
                {
                    var nx = subpath.Next(i);
                    if (nx != null && selected.Contains(nx)) yield return (n, HandleSide.Out);
                }
            }
        }
    }

    /// <summary>
    /// Priority: visible handle (nearest wins) > anchor (ties go to a selected node) > segment.
    /// Nodes are found unconditionally; segments are tested as cubics after a bounding-box
    /// prefilter, so the returned parameter is the curve t (ADR 0013: editing happens on
    /// the cubic).
    /// </summary>
    public static NodeHit HitTest(PathModel model, Matrix localToCanvas, Point canvasPoint, double radius,
        IReadOnlySet<PathNode> selected)
    {
        // Visible handles first.
        (PathNode n, HandleSide side)? bestHandle = null;
        // Starting at radius lets only handles within radius qualify. Because the test is <=, a
        // later handle at an equal distance replaces an earlier one.
        var bestHandleDist = radius;
        foreach (var (n, side) in VisibleHandles(model, selected))
        {
            // VisibleHandles yields a side only when that handle is non-null.
            var hp = localToCanvas.Transform(n.Handle(side)!.Value);
            var d = PathMath.Distance(hp, canvasPoint);
            if (d <= bestHandleDist)
            {
                bestHandleDist = d;
                bestHandle = (n, side);
            }
        }

        // A visible handle wins even when an anchor lies nearer the cursor.
        if (bestHandle is var bh && bh.HasValue)
            return new NodeHit(NodeHitKind.Handle, bh.Value.n, bh.Value.side);

        // Anchors.
        PathNode? bestNode = null;
        var bestNodeDist = radius;
        foreach (var subpath in model.Subpaths)
        {
            foreach (var n in subpath.Nodes)
            {
                var p = localToCanvas.Transform(n.Position);
                var d = PathMath.Distance(p, canvasPoint);
                // The check is against radius, not bestNodeDist, so the tie rule below can run.
                // The first hit is always taken. A nearer hit replaces it only when it is closer
                // by more than Epsilon. Within Epsilon, it replaces only an unselected best with a
                // selected one.
                if (d > radius) continue;
                // Tie goes to a selected node.
                if (bestNode == null || d < bestNodeDist - PathMath.Epsilon ||
                    (System.Math.Abs(d - bestNodeDist) <= PathMath.Epsilon && selected.Contains(n) && !selected.Contains(bestNode)))
                {
                    bestNodeDist = d;
                    bestNode = n;
                }
            }
        }

        if (bestNode != null)
            return new NodeHit(NodeHitKind.Node, bestNode);

        // Segments: find nearest parameter on any segment.
        SegmentRef? bestSeg = null;
        double bestSegT = 0;
        var bestSegDist = radius;
        for (var s = 0; s < model.Subpaths.Count; s++)
        {
            var sub = model.Subpaths[s];
            for (var i = 0; i < sub.SegmentCount; i++)
            {
                // Cheap AABB prefilter in the canvas space, using transformed control points.
                var cub = Cubic.Between(sub.SegmentStart(i), sub.SegmentEnd(i)).Transform(localToCanvas);
                // A cubic lies inside the box of its four control points. Skipping segments whose
                // box, grown by radius, misses the cursor therefore drops no hit within radius.
                if (canvasPoint.X < System.Math.Min(System.Math.Min(cub.P0.X, cub.C1.X), System.Math.Min(cub.C2.X, cub.P3.X)) - radius ||
                    canvasPoint.X > System.Math.Max(System.Math.Max(cub.P0.X, cub.C1.X), System.Math.Max(cub.C2.X, cub.P3.X)) + radius ||
                    canvasPoint.Y < System.Math.Min(System.Math.Min(cub.P0.Y, cub.C1.Y), System.Math.Min(cub.C2.Y, cub.P3.Y)) - radius ||
                    canvasPoint.Y > System.Math.Max(System.Math.Max(cub.P0.Y, cub.C1.Y), System.Math.Max(cub.C2.Y, cub.P3.Y)) + radius)
                    continue;

                var t = cub.ClosestParameter(canvasPoint, out var d);
                // With <=, an equal distance goes to the later segment.
                if (d <= bestSegDist)
                {
                    bestSegDist = d;
                    bestSeg = new SegmentRef(s, i);
                    bestSegT = t;
                }
            }
        }

        if (bestSeg is { } seg)
            return new NodeHit(NodeHitKind.Segment, null, HandleSide.Out, seg, bestSegT);

        return new NodeHit(NodeHitKind.None);
    }

    /// <summary>Anchors whose canvas position is inside the canvas rect (design doc 0152 Q4).
    /// Extrema are NOT here - they are not rubber-band targets; click a segment for those.</summary>
    public static List<PathNode> NodesInRect(PathModel model, Matrix localToCanvas, Rect rect)
    {
        var hits = new List<PathNode>();
        foreach (var n in model.AllNodes)
            if (rect.Contains(localToCanvas.Transform(n.Position))) hits.Add(n);
        return hits;
    }
}
