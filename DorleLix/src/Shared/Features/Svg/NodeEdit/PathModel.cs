using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

/// <summary>
/// One round-trippable view of a path <d> string. Holds only what the SVG file says:
/// subpaths of anchors carrying absolute coordinates and handles. No pane reference,
/// no element identity - NodeEditSession keeps that association live.
/// </summary>
/// <remarks>
/// Source of truth is always the XAML text (ADR 0012). A PathModel is produced from it by
/// PathDataParser and produces it via PathDataSerializer; it is the editor's working copy,
/// never persisted on its own.
/// </remarks>
public sealed class PathModel
{
    public List<PathSubpath> Subpaths { get; } = [];

    /// <summary>Total anchor count across all subpaths.</summary>
    public int NodeCount => Subpaths.Sum(s => s.Nodes.Count);

    public IEnumerable<PathNode> AllNodes => Subpaths.SelectMany(s => s.Nodes);

    /// <summary>
    /// True both for a model with no subpaths and for one whose subpaths all have zero anchors.
    /// </summary>
    public bool IsEmpty => Subpaths.Count == 0 || Subpaths.All(s => s.Nodes.Count == 0);

    /// <summary>The subpath/index of a node instance, or null if it is not in this model.</summary>
    public NodeLocation? Locate(PathNode node)
    {
        for (var s = 0; s < Subpaths.Count; s++)
        {
            // The search stops at the first subpath whose list contains the node.
            var i = Subpaths[s].Nodes.IndexOf(node);
            if (i >= 0) return new NodeLocation(s, i);
        }

        return null;
    }

    /// <summary>Deep copy. Node/segment references in the copy are NEW instances - callers that
    /// kept reference identity must rebind via a remap returned by the operation being performed.</summary>
    public PathModel Clone()
    {
        var copy = new PathModel();
        foreach (var sub in Subpaths)
        {
            // Closed is copied so the copy keeps the same number of segments as the source.
            var c = new PathSubpath { Closed = sub.Closed };
            c.Nodes.AddRange(sub.Nodes.Select(n => n.Clone()));
            copy.Subpaths.Add(c);
        }

        return copy;
    }

    /// <summary>
    /// Re-infers every anchor's Kind from its handles (ADR 0013 round-trip rule): symmetric /
    /// smooth / cusp, regardless of what the imported file declared. Run once after a parse.
    /// Anchors with no handles stay Cusp.
    /// </summary>
    public void InferKinds()
    {
        foreach (var node in AllNodes)
            node.Kind = InferKind(node);
    }

    /// <summary>
    /// Classifies one anchor from its handles. Collinear (cross ~ 0) handles make it smooth;
    /// equal-length opposite handles add symmetric; anything else is a cusp.
    /// </summary>
    public static PathNodeKind InferKind(PathNode node)
    {
        if (node.HandleIn is not { } pin || node.HandleOut is not { } pout)
            return PathNodeKind.Cusp;

        // hIn runs from the in-handle to the anchor and hOut from the anchor to the out-handle, so
        // handles on a straight line through the anchor give two vectors pointing the same way,
        // with dot > 0.
        var hIn = PathMath.Sub(node.Position, pin);
        var hOut = PathMath.Sub(pout, node.Position);
        var lenIn = PathMath.Length(hIn);
        var lenOut = PathMath.Length(hOut);
        // A handle lying on its anchor gives no direction to compare, and this return also keeps
        // the divisions below away from zero.
        if (lenIn < PathMath.Epsilon || lenOut < PathMath.Epsilon)
            return PathNodeKind.Cusp;

        // Dividing by both lengths turns cross into the sine of the angle and dot into its cosine,
        // so the limits below hold at any zoom or unit scale. Example: anchor (0,0), in-handle
        // (-2,0), out-handle (3,0) give hIn (2,0), hOut (3,0), cross 0 and dot 1.
        var cross = (hIn.X * hOut.Y - hIn.Y * hOut.X) / (lenIn * lenOut);
        var dot = (hIn.X * hOut.X + hIn.Y * hOut.Y) / (lenIn * lenOut);

        // Not collinear, or pointing apart => corner (ADR 0013).
        if (System.Math.Abs(cross) > 0.001 || dot <= 0) return PathNodeKind.Cusp;

        // The length tolerance is relative, 0.1% of the longer handle. In the example above,
        // lengths 2 and 3 give Smooth, and moving the out-handle to (2,0) gives Symmetric.
        return System.Math.Abs(lenIn - lenOut) <= 0.001 * System.Math.Max(lenIn, lenOut)
            ? PathNodeKind.Symmetric
            : PathNodeKind.Smooth;
    }
}

internal static class PathMath
{
    public const double Epsilon = 1e-9;

    public static Point Add(Point a, Point b) => new(a.X + b.X, a.Y + b.Y);
    public static Point Sub(Point a, Point b) => new(a.X - b.X, a.Y - b.Y);
    public static Point Scale(Point a, double k) => new(a.X * k, a.Y * k);
    public static Point Lerp(Point a, Point b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    public static double Length(Point v) => System.Math.Sqrt(v.X * v.X + v.Y * v.Y);
    public static double Distance(Point a, Point b) => Length(Sub(a, b));
    public static double Dot(Point a, Point b) => a.X * b.X + a.Y * b.Y;

    public static Point Normalize(Point v)
    {
        var len = Length(v);
        // A near-zero vector comes back as (0,0), not NaN components.
        return len < Epsilon ? new Point(0, 0) : new Point(v.X / len, v.Y / len);
    }

    /// <summary>
    /// Each axis is checked on its own, so the accepted area is a square of half-width tolerance,
    /// not a circle.
    /// </summary>
    public static bool AreClose(Point a, Point b, double tolerance = 1e-7) =>
        System.Math.Abs(a.X - b.X) <= tolerance && System.Math.Abs(a.Y - b.Y) <= tolerance;
}
