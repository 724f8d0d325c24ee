using System.Linq;
using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

/// <summary>
/// The path editor's node commands: inserting, deleting, joining and breaking nodes, converting
/// segments, setting node kinds, aligning nodes and moving nodes and handles. They all change the
/// <see cref="PathModel"/> in place.
/// </summary>
public static class PathNodeOperations
{
    /// <summary>
    /// Insert a node in the middle of a segment, splitting the Bezier curve there so the shape does
    /// not move: the two halves together trace the original segment exactly. Both neighbouring
    /// handles are pulled in to match the split; the new node is a smooth node, so it does not kink.
    ///
    /// A straight segment has no handles to split, so it gets a plain, corner node in the middle.
    /// </summary>
    public static PathNode InsertNode(PathModel model, SegmentRef segment, double t)
    {
        PathSubpath subpath = model.Subpaths[segment.Subpath];
        PathNode from = subpath.SegmentStart(segment.Segment);
        PathNode to = subpath.SegmentEnd(segment.Segment);
        // An out-of-range t is held to the segment. At 0 or 1 the new node lands on top of an end
        // node.
        t = System.Math.Clamp(t, 0d, 1d);

        // One handle on either side is enough for the segment to be split as a cubic.
        var isStraight = from.HandleOut is null && to.HandleIn is null;

        PathNode node;
        if (isStraight)
        {
            node = new PathNode(PathMath.Lerp(from.Position, to.Position, t), null, null, PathNodeKind.Cusp);
        }
        else
        {
            var (left, right) = Cubic.Between(from, to).Split(t);

            // The neighbours take the outer control points of the two halves.
            from.HandleOut = PathMath.AreClose(left.C1, from.Position) ? null : left.C1;
            // A control point that lands on its anchor, as left.C1 does when t is 0, is stored as
            // null rather than as a zero-length handle.
            to.HandleIn = PathMath.AreClose(right.C2, to.Position) ? null : right.C2;

            node = new PathNode(left.P3, left.C2, right.C1, PathNodeKind.Smooth);
        }

        // The new node goes straight after the segment's start node.
        subpath.Nodes.Insert(segment.Segment + 1, node);
        return node;
    }

    /// <summary>
    /// True when at least one selected segment spans two selected nodes.
    /// </summary>
    public static bool CanInsert(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
        => model.Subpaths.Any(subpath => SelectedSegments(subpath, selected).Any());

    /// <summary>
    /// Insert a node in the middle of every selected segment. The new nodes are returned so the
    /// caller can select them.
    /// </summary>
    public static System.Collections.Generic.List<PathNode> InsertNodesInSelectedSegments(
        PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
    {
        var inserted = new System.Collections.Generic.List<PathNode>();

        for (int s = 0; s < model.Subpaths.Count; s++)
        {
            // From the highest segment down, so splitting one does not shift the indices of the
            // ones further along that have not been visited yet.
            foreach (int segment in SelectedSegments(model.Subpaths[s], selected).Reverse().ToList())
                inserted.Add(InsertNode(model, new SegmentRef(s, segment), 0.5));
        }

        return inserted;
    }

    /// <summary>
    /// The segments whose both ends are selected.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<int> SelectedSegments(
        PathSubpath subpath, System.Collections.Generic.IReadOnlySet<PathNode> selected)
    {
        for (int i = 0; i < subpath.SegmentCount; i++)
        {
            if (selected.Contains(subpath.SegmentStart(i)) && selected.Contains(subpath.SegmentEnd(i)))
                yield return i;
        }
    }

    /// <summary>
    /// Remove the selected nodes.
    ///
    /// With <paramref name="preserveShape"/> each run of removed nodes between two kept nodes is
    /// re-fit: one cubic goes across the gap, fitted to the points the old curve passed through
    /// (between the gap's outer tangents). Without it the kept nodes keep their handles as they are.
    /// A subpath left with fewer than two nodes is removed entirely.
    /// </summary>
    public static bool DeleteNodes(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected,
        bool preserveShape = true)
    {
        bool changed = false;

        // The loop runs in descending order, so RemoveAt on an emptied subpath does not shift the
        // subpaths still to be visited.
        for (int s = model.Subpaths.Count - 1; s >= 0; s--)
        {
            PathSubpath subpath = model.Subpaths[s];
            if (!subpath.Nodes.Any(selected.Contains))
                continue;

            changed = true;

            // Indices are collected rather than nodes so the runs can walk the original order.
            // Runs and bridges are all worked out before RemoveAll changes the list. Example: a
            // closed path of five nodes with kept indices 1 and 3 gives runs 1→3 over [2] and 3→1
            // over [4, 0].
            var kept = Enumerable.Range(0, subpath.Nodes.Count).Where(i => !selected.Contains(subpath.Nodes[i])).ToList();

            // A line needs two nodes. With fewer left there is nothing to render, so the whole
            // subpath goes.
            if (kept.Count < 2)
            {
                model.Subpaths.RemoveAt(s);
                continue;
            }

            // The runs of removed nodes between one kept node and the next, with the kept nodes at
            // either end. For a closed subpath the run after the last kept node wraps round to the
            // first; for an open one there is no run after the last.
            int n = subpath.Nodes.Count;
            int runCount = subpath.Closed ? kept.Count : kept.Count - 1;
            var runs = new System.Collections.Generic.List<(PathNode From, PathNode To, System.Collections.Generic.List<PathNode> Between)>();

            for (int r = 0; r < runCount; r++)
            {
                int fromIndex = kept[r];
                int toIndex = kept[(r + 1) % kept.Count];
                var between = new System.Collections.Generic.List<PathNode>();
                for (int i = (fromIndex + 1) % n; i != toIndex; i = (i + 1) % n)
                    between.Add(subpath.Nodes[i]);

                // Kept nodes that are adjacent have no run between them, and their segment is left
                // untouched.
                if (between.Count > 0)
                    runs.Add((subpath.Nodes[fromIndex], subpath.Nodes[toIndex], between));
            }

            foreach (var (from, to, between) in runs)
                BridgeRun(from, to, between, preserveShape);

            subpath.Nodes.RemoveAll(selected.Contains);

            // An open subpath's first node has no incoming handle and its last no outgoing one.
            if (!subpath.Closed)
            {
                // Removed nodes at either end of an open path form no run, because runCount stops
                // at the last kept node. The new ends may still hold handles that led towards
                // them.
                subpath.Nodes[0].HandleIn = null;
                subpath.Nodes[^1].HandleOut = null;
            }
        }

        return changed;
    }

    /// <summary>
    /// Gives the two nodes bridging a removed run new handles so the bridge follows the curve the
    /// removed nodes (plus its two bounding nodes) traced.
    /// </summary>
    private static void BridgeRun(PathNode from, PathNode to, System.Collections.Generic.List<PathNode> between, bool preserveShape)
    {
        // A run made only of straight lines stays a straight line. The bridge needs no handles,
        // and from.HandleOut and to.HandleIn are already null.
        bool wasStraight = from.HandleOut is null && to.HandleIn is null &&
            between.All(n => n.HandleIn is null && n.HandleOut is null);
        if (wasStraight)
            return;

        if (!preserveShape)
            return;

        // The points the old curve passed through: each segment of the run sampled, end to end.
        var sequence = new System.Collections.Generic.List<PathNode> { from };
        sequence.AddRange(between);
        sequence.Add(to);

        var sampled = new System.Collections.Generic.List<Point>();
        var curves = new System.Collections.Generic.List<Cubic>();
        for (int i = 0; i + 1 < sequence.Count; i++)
        {
            Cubic curve = Cubic.Between(sequence[i], sequence[i + 1]);
            curves.Add(curve);
            // Each segment is sampled sixteen times, at t = 0, 1/16 … 15/16. One segment's end is
            // the next one's start, so only the final end point is added separately. A run of two
            // removed nodes spans three segments and yields 3 × 16 + 1 = 49 points.
            const int SampleCount = 16;
            for (int j = 0; j < SampleCount; j++)
                sampled.Add(curve.At(j / (double)SampleCount));
        }
        sampled.Add(to.Position);

        Point startTangent = PathMath.Normalize(curves[0].StartTangent());
        // The end tangent is the reverse of the last segment's own end tangent. This is the
        // orientation in which it is passed to the fit.
        Point endTangent = PathMath.Scale(PathMath.Normalize(curves[^1].EndTangent()), -1);

        // A tangent that normalises to zero length gives no direction to fit along, so the bridge
        // becomes a straight line.
        if (PathMath.Length(startTangent) < 1e-9 || PathMath.Length(endTangent) < 1e-9)
        {
            from.HandleOut = null;
            to.HandleIn = null;
            return;
        }

        var (outHandle, inHandle) = CubicFitter.Fit(sampled, startTangent, endTangent);

        // A fitted handle lying on its anchor is stored as null, so the null checks elsewhere see
        // that side as straight.
        from.HandleOut = PathMath.AreClose(outHandle, from.Position) ? null : outHandle;
        to.HandleIn = PathMath.AreClose(inHandle, to.Position) ? null : inHandle;
    }

    /// <summary>
    /// True when the selection is exactly two end nodes that can be joined.
    /// </summary>
    public static bool CanJoin(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
        => TryFindJoinEnds(model, selected, out _, out _);

    /// <summary>
    /// Validates a two-node join selection and reports where the two nodes are. Both must be end
    /// nodes; joining the two ends of one subpath closes it, joining ends of different subpaths
    /// connects them.
    /// </summary>
    private static bool TryFindJoinEnds(
        PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected,
        out NodeLocation first, out NodeLocation second)
    {
        first = second = default;
        // Exactly two nodes are required; a set cannot hold the same node twice, so they are
        // always distinct.
        if (selected.Count != 2)
            return false;

        // A selected node that is not in the model has no location, and the selection is then not
        // joinable.
        var locations = selected.Select(model.Locate).ToList();
        if (locations.Any(l => l is null))
            return false;

        first = locations[0]!.Value;
        second = locations[1]!.Value;

        if (!model.Subpaths[first.Subpath].IsEndNode(first.Index) ||
            !model.Subpaths[second.Subpath].IsEndNode(second.Index))
        {
            return false;
        }

        // Closing a subpath onto itself needs at least three nodes.
        return first.Subpath != second.Subpath ||
            model.Subpaths[first.Subpath].Nodes.Count >= 3;
    }

    /// <summary>
    /// Joins the two selected end nodes into one node at their midpoint, closing their subpath or
    /// merging two subpaths into one. Returns the joined node, or null when the selection is not
    /// joinable (<see cref="CanJoin"/>).
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<PathNode>? JoinNodes(
        PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
        => Join(model, selected, merge: true);

    /// <summary>
    /// Joins the two selected end nodes with a new segment. Same mechanics as
    /// <see cref="JoinNodes"/> except the two end nodes are kept as they are rather than merged
    /// into a single midpoint node.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<PathNode>? JoinNodesWithSegment(
        PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
        => Join(model, selected, merge: false);

    /// <summary>
    /// Shared core of <see cref="JoinNodes"/>/<see cref="JoinNodesWithSegment"/>. When both
    /// endpoints belong to the same subpath (<c>a.Subpath == b.Subpath</c>) the subpath is closed in
    /// place. Otherwise the subpaths are reversed as needed and the second one is appended after the
    /// first one's trailing node.
    ///
    /// <paramref name="merge"/> controls whether the two endpoints are combined into one node at
    /// their midpoint or kept as two adjacent nodes.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<PathNode>? Join(
        PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected, bool merge)
    {
        if (!TryFindJoinEnds(model, selected, out NodeLocation a, out NodeLocation b))
            return null;

        PathSubpath first = model.Subpaths[a.Subpath];
        if (a.Subpath == b.Subpath)
        {
            // Closing an open subpath: one endpoint at index 0, the other at the last. Without
            // merging, the closing segment simply runs between the two.
            PathNode nodeA = first.Nodes[0];
            PathNode nodeB = first.Nodes[^1];
            first.Closed = true;

            if (!merge)
                return new[] { nodeA, nodeB };

            Point midpoint = PathMath.Lerp(nodeA.Position, nodeB.Position, 0.5);

            // The merged node takes the first node's outgoing handle and the last node's incoming
            // handle, each shifted by how far its node moved to the shared midpoint.
            Point deltaA = PathMath.Sub(midpoint, nodeA.Position);
            Point deltaB = PathMath.Sub(midpoint, nodeB.Position);

            nodeA.HandleOut = Shift(nodeA.HandleOut, deltaA);
            // Node A stays at index 0. Once the last node is removed, the closing segment from the
            // node before it ends at A, so A's incoming handle has to be B's. Example: A at (0,0)
            // and B at (10,0) meet at (5,0); A's handles move by (5,0) and B's by (−5,0).
            nodeA.HandleIn = Shift(nodeB.HandleIn, deltaB);
            nodeA.Position = midpoint;
            // After merging, the two handles may no longer be lined up, so the kind is read again
            // from them.
            nodeA.Kind = PathModel.InferKind(nodeA);

            // The merged node stands in for both, so the last node goes.
            first.Nodes.RemoveAt(first.Nodes.Count - 1);

            return new[] { nodeA };
        }

        // Joining two separate subpaths: each is reversed if needed so that A's endpoint is its
        // last node and B's endpoint its first.
        PathSubpath second = model.Subpaths[b.Subpath];
        // Reversing touches one subpath only. Because a and b lie in different subpaths, b.Index
        // is still valid after first is reversed.
        if (a.Index == 0) first.Reverse();
        if (b.Index == second.Nodes.Count - 1) second.Reverse();

        PathNode nodeTailA = first.Nodes[^1];
        PathNode nodeHeadB = second.Nodes[0];

        // first is held by reference, so removing second leaves it valid even when second came
        // before it in the list.
        model.Subpaths.Remove(second);

        if (!merge)
        {
            // Connecting: both nodes stay with their own handles and a new segment runs between them.
            first.Nodes.AddRange(second.Nodes);
            return new[] { nodeTailA, nodeHeadB };
        }

        // Merging at the midpoint: the merged node keeps A's incoming handle and takes B's outgoing
        // handle, each shifted by how far its node moved.
        Point gapMidpoint = PathMath.Lerp(nodeTailA.Position, nodeHeadB.Position, 0.5);
        Point deltaTail = PathMath.Sub(gapMidpoint, nodeTailA.Position);
        Point deltaHead = PathMath.Sub(gapMidpoint, nodeHeadB.Position);

        nodeTailA.HandleIn = Shift(nodeTailA.HandleIn, deltaTail);
        nodeTailA.HandleOut = Shift(nodeHeadB.HandleOut, deltaHead);
        nodeTailA.Position = gapMidpoint;
        nodeTailA.Kind = PathModel.InferKind(nodeTailA);

        // The merged node stands in for both of them; the rest of B's nodes follow it unchanged.
        first.Nodes.AddRange(second.Nodes.Skip(1));
        return new[] { nodeTailA };
    }

    private static Point? Shift(Point? point, Point delta) => point is null ? null : PathMath.Add(point.Value, delta);

    /// <summary>
    /// Splits every subpath at its selected interior nodes, leaving each piece an open path with
    /// the cut node an endpoint of both. A closed subpath is opened at its first selected node.
    /// Returns the nodes that start a new piece, or null when nothing was split.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<PathNode>? BreakAtNodes(
        PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
    {
        var broken = new System.Collections.Generic.List<PathNode>();

        // From the highest subpath index down, so splitting one does not shift the indices of the
        // ones further along that have not been visited yet.
        for (int s = model.Subpaths.Count - 1; s >= 0; s--)
        {
            PathSubpath subpath = model.Subpaths[s];
            if (!subpath.Nodes.Any(selected.Contains))
                continue;

            var nodes = new System.Collections.Generic.List<PathNode>(subpath.Nodes);

            // A closed path is opened at its first selected node: the list is rotated so that node
            // comes first, and a copy of it is appended as the last node.
            if (subpath.Closed)
            {
                int at = nodes.FindIndex(selected.Contains);
                // Example: closed A B C D with C selected becomes C D A B, then C D A B C' once
                // the copy is added. Every segment survives, and the old closing segment D to A
                // now sits inside the path.
                nodes = nodes.Skip(at).Concat(nodes.Take(at)).ToList();
                PathNode first = nodes[0];

                // The copy ends the path: it keeps the incoming handle and has no outgoing one.
                nodes.Add(new PathNode(first.Position, first.HandleIn, null, first.Kind));

                // The original now starts the path, so it loses its incoming handle.
                first.HandleIn = null;
                broken.Add(first);
            }

            var halves = new System.Collections.Generic.List<PathSubpath>();
            var current = new PathSubpath();
            current.Nodes.Add(nodes[0]);

            for (int i = 1; i < nodes.Count; i++)
            {
                PathNode node = nodes[i];
                // The last node is never a cut point: in a closed path it is the appended copy, in
                // an open one it is an end. A cut ends the current piece with a copy that keeps
                // only the incoming handle, and the original starts the next piece with only its
                // outgoing handle. Example: open A B C D with C selected gives A B C' and C D, and
                // C is reported.
                if (i < nodes.Count - 1 && selected.Contains(node))
                {
                    current.Nodes.Add(new PathNode(node.Position, node.HandleIn, null, node.Kind));
                    halves.Add(current);

                    node.HandleIn = null;
                    current = new PathSubpath();
                    current.Nodes.Add(node);
                    broken.Add(node);
                }
                else
                {
                    current.Nodes.Add(node);
                }
            }

            halves.Add(current);

            // The selected nodes were all ends of an open subpath, so it stays in one piece.
            if (halves.Count == 1 && !subpath.Closed)
                continue;

            model.Subpaths.RemoveAt(s);
            model.Subpaths.InsertRange(s, halves);
        }

        return broken.Count == 0 ? null : broken;
    }

    /// <summary>Whether <see cref="BreakAtNodes"/> would split anything: the selection contains at
    /// least one interior node of some open subpath. A closed path has no ends, so any node of one
    /// qualifies too.</summary>
    public static bool CanBreak(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
        => model.Subpaths.Any(s => s.Nodes.Select((n, i) => (Node: n, Index: i))
            .Any(x => selected.Contains(x.Node) && (s.Closed || !s.IsEndNode(x.Index))));

    /// <summary>
    /// Changes the selected segments to straight lines: their handles are cleared and their
    /// neighbouring nodes tidied to match. A segment with no handles is already one.
    /// </summary>
    public static bool SetSegmentsToLines(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
    {
        bool changed = false;

        foreach (PathSubpath subpath in model.Subpaths)
        {
            foreach (int segment in SelectedSegments(subpath, selected))
            {
                PathNode from = subpath.SegmentStart(segment);
                PathNode to = subpath.SegmentEnd(segment);
                if (from.HandleOut is null && to.HandleIn is null)
                    continue;

                from.HandleOut = null;
                to.HandleIn = null;

                // With a handle gone, each node's kind is read again from what is left.
                from.Kind = PathModel.InferKind(from);
                to.Kind = PathModel.InferKind(to);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Changes the selected segments to curves, giving still-straight ones handles lined up with
    /// the segment: a third of the way along from each end.
    /// </summary>
    public static bool SetSegmentsToCurves(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
    {
        bool changed = false;

        foreach (PathSubpath subpath in model.Subpaths)
        {
            foreach (int segment in SelectedSegments(subpath, selected))
            {
                PathNode from = subpath.SegmentStart(segment);
                PathNode to = subpath.SegmentEnd(segment);
                // A segment with even one handle already counts as a curve and is left alone.
                // Example: from (0,0) to (9,0) it gets handles at (3,0) and (6,0), so it still
                // looks straight until a handle is dragged.
                if (from.HandleOut is not null || to.HandleIn is not null)
                    continue;

                from.HandleOut = PathMath.Lerp(from.Position, to.Position, 1d / 3d);
                to.HandleIn = PathMath.Lerp(from.Position, to.Position, 2d / 3d);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Whether at least one segment has both its nodes selected.
    /// </summary>
    public static bool CanConvertSegments(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
        => CanInsert(model, selected);

    /// <summary>
    /// Sets the kind of the selected nodes, the menu's <see cref="PathNodeKind"/> entries.
    ///
    /// A cusp keeps its handles as they are, a smooth node gets its two handles lined up, and a
    /// symmetric node additionally gets them the same length. Returns whether anything changed.
    /// </summary>
    public static bool SetNodeKind(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected, PathNodeKind kind)
    {
        bool changed = false;

        foreach (PathSubpath subpath in model.Subpaths)
        {
            for (int i = 0; i < subpath.Nodes.Count; i++)
            {
                PathNode node = subpath.Nodes[i];
                if (!selected.Contains(node))
                    continue;

                if (kind != PathNodeKind.Cusp)
                {
                    PathNode? previous = subpath.Previous(i);
                    PathNode? next = subpath.Next(i);

                    // An end of an open path has no neighbour on one side, so its handles are left
                    // as they are.
                    if (previous is not null && next is not null)
                        changed |= AlignHandles(node, previous, next, symmetric: kind == PathNodeKind.Symmetric);
                }

                // The kind is set even on open ends, whose handles were left as they were.
                if (node.Kind != kind)
                {
                    node.Kind = kind;
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Lines the node's two handles up on one line through the node, each keeping its length. A
    /// missing handle gets a third of the distance to its neighbour; with no handles at all the
    /// line runs parallel to the one through the neighbours. <paramref name="symmetric"/> averages
    /// the two lengths as well, so the handles are exact mirrors of each other through the node.
    /// </summary>
    private static bool AlignHandles(PathNode node, PathNode previous, PathNode next, bool symmetric)
    {
        Point anchor = node.Position;
        Point direction;
        double lengthIn = 0;
        double lengthOut = 0;

        if (node.HandleIn is Point hin && node.HandleOut is Point hout)
        {
            // The direction is the average of the two handles' directions.
            Point incoming = PathMath.Normalize(PathMath.Sub(anchor, hin));
            Point outgoing = PathMath.Normalize(PathMath.Sub(hout, anchor));
            Point sum = PathMath.Add(incoming, outgoing);
            // The two unit directions are averaged. Example: anchor (0,0), HandleIn (−2,0) and
            // HandleOut (0,3) give (1,0) and (0,1), so the direction is about (0.707, 0.707) and
            // the lengths are 2 and 3, or 2.5 each when symmetric. The sum vanishes only when both
            // handles point the same way from the anchor, and then the outgoing direction is kept.
            direction = PathMath.Length(sum) < 1e-9 ? outgoing : PathMath.Normalize(sum);
            lengthIn = PathMath.Distance(hin, anchor);
            lengthOut = PathMath.Distance(hout, anchor);
        }
        else if (node.HandleIn is Point only)
        {
            direction = PathMath.Normalize(PathMath.Sub(anchor, only));
            lengthIn = PathMath.Distance(only, anchor);
            // The missing outgoing handle is a third of the distance to the next node; with the
            // next node 9 away it is 3 long.
            lengthOut = PathMath.Distance(next.Position, anchor) / 3;
        }
        else if (node.HandleOut is Point both)
        {
            direction = PathMath.Normalize(PathMath.Sub(both, anchor));
            lengthOut = PathMath.Distance(both, anchor);
            lengthIn = PathMath.Distance(previous.Position, anchor) / 3;
        }
        else
        {
            // No handle to keep a direction from: point along the span between the neighbours.
            direction = PathMath.Normalize(PathMath.Sub(next.Position, previous.Position));
            lengthIn = PathMath.Distance(previous.Position, anchor) / 3;
            lengthOut = PathMath.Distance(next.Position, anchor) / 3;
        }

        // Coincident neighbours, with no handle to go by, give no direction. The node is then left
        // as it was and reports no change.
        if (PathMath.Length(direction) < 1e-9)
            return false;

        if (symmetric)
            lengthIn = lengthOut = (lengthIn + lengthOut) / 2;

        Point incomingHandle = PathMath.Sub(anchor, PathMath.Scale(direction, lengthIn));
        Point outgoingHandle = PathMath.Add(anchor, PathMath.Scale(direction, lengthOut));

        // A node that was missing a handle always counts as changed, since it gains one here.
        bool unchanged = node.HandleIn is Point old1 && node.HandleOut is Point old2 &&
            PathMath.AreClose(old1, incomingHandle) && PathMath.AreClose(old2, outgoingHandle);

        node.HandleIn = incomingHandle;
        node.HandleOut = outgoingHandle;
        return !unchanged;
    }

    /// <summary>
    /// Whether <see cref="AlignNodes"/> has anything to do: at least two nodes are selected.
    /// </summary>
    public static bool CanAlign(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected)
        => model.AllNodes.Count(selected.Contains) >= 2;

    /// <summary>
    /// Lines the selected nodes up along one axis. <see cref="NodeAlignAxis.AlongX"/> gives them a
    /// common Y, the other axis a common X.
    ///
    /// The target is the middle between the two nodes furthest apart in that coordinate. Only that
    /// coordinate changes; each node keeps the other. Every node moves with its handles, keeping
    /// its shape in its new place.
    /// </summary>
    public static bool AlignNodes(PathModel model, System.Collections.Generic.IReadOnlySet<PathNode> selected, NodeAlignAxis axis)
    {
        var nodes = model.AllNodes.Where(selected.Contains).ToList();
        if (nodes.Count < 2)
            return false;

        var values = nodes.Select(n => axis == NodeAlignAxis.AlongX ? n.Position.Y : n.Position.X).ToList();
        // Example: Y values of 2, 5 and 10 give a target of 6, so the nodes move by 4, 1 and −4.
        double target = (values.Min() + values.Max()) / 2;

        bool changed = false;
        foreach (PathNode node in nodes)
        {
            double current = axis == NodeAlignAxis.AlongX ? node.Position.Y : node.Position.X;
            double shift = target - current;
            if (System.Math.Abs(shift) < 1e-9)
                continue;

            // AlongX moves only Y; the other axis moves only X.
            MoveNode(node, axis == NodeAlignAxis.AlongX ? 0 : shift, axis == NodeAlignAxis.AlongX ? shift : 0);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Moves a whole node — the anchor and its handles, so its shape stays put, like dragging it with
    /// the pointer.
    /// </summary>
    public static void MoveNode(PathNode node, double dx, double dy)
    {
        var delta = new Point(dx, dy);
        node.Position = PathMath.Add(node.Position, delta);
        // A null handle stays null; any handle present moves by the same delta as the anchor.
        node.HandleIn = Shift(node.HandleIn, delta);
        node.HandleOut = Shift(node.HandleOut, delta);
    }

    /// <summary>
    /// Moves one handle to <paramref name="newPosition"/>, and — unless the node is a cusp — carries
    /// the other one along: a smooth node's opposite handle keeps its distance and turns to point
    /// directly away, a symmetric node's becomes the exact mirror of the dragged one.
    /// Dragging a handle all the way to its node's anchor takes it away entirely.
    /// </summary>
    public static void MoveHandle(PathNode node, HandleSide side, Point newPosition)
    {
        Point difference = PathMath.Sub(newPosition, node.Position);

        // A drag that ends within 1e-6 of the anchor removes that handle and always makes the node
        // a cusp.
        if (PathMath.Length(difference) < 1e-6)
        {
            node.SetHandle(side, null);
            node.Kind = PathNodeKind.Cusp;
            return;
        }

        node.SetHandle(side, newPosition);

        HandleSide other = side == HandleSide.In ? HandleSide.Out : HandleSide.In;
        Point? otherPoint = node.Handle(other);
        // With no opposite handle there is nothing to carry along, whatever the node's kind.
        if (otherPoint is not Point opposite)
            return;

        // A cusp's opposite handle is never touched. Example: with the node at (0,0) and the
        // handle dragged to (3,4), a symmetric node's other handle goes to (−3,−4). A smooth
        // node's other handle, if it was 10 away, goes to (−6,−8).
        switch (node.Kind)
        {
            case PathNodeKind.Smooth:
            {
                // Same distance as before, pointing directly away from the dragged handle.
                double distance = PathMath.Distance(opposite, node.Position);
                Point outward = PathMath.Scale(PathMath.Normalize(difference), -distance);
                node.SetHandle(other, PathMath.Add(node.Position, outward));
                break;
            }
            case PathNodeKind.Symmetric:
                node.SetHandle(other, PathMath.Sub(node.Position, difference));
                break;
        }
    }
}
