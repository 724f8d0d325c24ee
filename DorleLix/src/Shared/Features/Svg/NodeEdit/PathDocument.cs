using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

/// <summary>One on-path node: a position and its two control handles.</summary>
/// <remarks>
/// A missing handle (<c>null</c>) means that side of the joint is straight.
/// </remarks>
public sealed class PathNode
{
    public PathNode(
        Point position,
        Point? handleIn = null,
        Point? handleOut = null,
        PathNodeKind kind = PathNodeKind.Cusp)
    {
        Position = position;
        HandleIn = handleIn;
        HandleOut = handleOut;
        Kind = kind;
    }

    public Point Position { get; set; }

    /// <summary>The handle on the segment that ends at this node.</summary>
    public Point? HandleIn { get; set; }

    /// <summary>The handle on the segment that leaves this node.</summary>
    public Point? HandleOut { get; set; }

    public PathNodeKind Kind { get; set; }

    /// <summary>
    /// Any side other than In reads the out handle.
    /// </summary>
    public Point? Handle(HandleSide side) => side == HandleSide.In ? HandleIn : HandleOut;

    public void SetHandle(HandleSide side, Point? value)
    {
        if (side == HandleSide.In)
            HandleIn = value;
        else
            HandleOut = value;
    }

    /// <summary>
    /// Point is a value type, so the clone's handles are independent of the original's.
    /// </summary>
    public PathNode Clone() => new(Position, HandleIn, HandleOut, Kind);
}

/// <summary>One run of nodes: a path either closed back on itself or not.</summary>
public sealed class PathSubpath
{
    public List<PathNode> Nodes { get; } = new();

    /// <summary>
    /// Whether the last node connects back to the first.
    ///
    /// A closed subpath of two or more nodes has as many segments as nodes and
    /// an open one has one fewer.
    /// </summary>
    public bool Closed { get; set; }

    /// <summary>
    /// A closed node pair has two segments, 0→1 and 1→0. A closed single node has none, and an
    /// empty path has none either way.
    /// </summary>
    public int SegmentCount => Closed
        ? Math.Max(Nodes.Count >= 2 ? Nodes.Count : 0, 0)
        : Math.Max(0, Nodes.Count - 1);

    public PathNode SegmentStart(int segment) => Nodes[segment];

    /// <summary>
    /// The modulo wraps only the closing segment of a closed path back to node 0.
    /// </summary>
    public PathNode SegmentEnd(int segment) => Nodes[(segment + 1) % Nodes.Count];

    /// <summary>The node before <paramref name="index"/>, or null at an open end.</summary>
    public PathNode? Previous(int index) =>
        index > 0 ? Nodes[index - 1] : (Closed && Nodes.Count >= 2 ? Nodes[^1] : null);

    /// <summary>The node after <paramref name="index"/>, or null at an open end.</summary>
    public PathNode? Next(int index) =>
        index < Nodes.Count - 1 ? Nodes[index + 1] : (Closed && Nodes.Count >= 2 ? Nodes[0] : null);

    /// <summary>Whether a node is the first or last of an open path.</summary>
    public bool IsEndNode(int index) => !Closed && (index == 0 || index == Nodes.Count - 1);

    /// <summary>Reverses the run, swapping each node's handles.</summary>
    public void Reverse()
    {
        // In and Out are tied to the direction of travel. Without the swap, every handle would end
        // up on the wrong segment after reversing.
        Nodes.Reverse();

        foreach (var node in Nodes)
            (node.HandleIn, node.HandleOut) = (node.HandleOut, node.HandleIn);
    }
}
