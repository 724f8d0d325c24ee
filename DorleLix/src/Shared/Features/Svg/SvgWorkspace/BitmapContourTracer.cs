using System;
using System.Collections.Generic;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace
{
/// <summary>
/// Convert bitmap masks into crisp, lossless vector geometry using native integer boundaries.
/// </summary>
public static class BitmapContourTracer
{
    /// <summary>Coordinates positioned at the intersections of pixel grid lines.</summary>
    public readonly record struct GridPoint(int X, int Y);

    private enum Dir { North, South, East, West } // 0=N, 1=S, 2=E, 3=W

    private enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

    // Beginning track properties for transition evaluation checks
    private readonly record struct DirectedStart(GridPoint At, Dir Heading);

    /// <summary>
    /// Executes boundary trace tracking loops across a given continuous binary body mask.
    /// </summary>
    public static List<List<GridPoint>> Trace(bool[,] ink, int width, int height)
    {
        var loops = new List<List<GridPoint>>();
        if (width <= 0 || height <= 0) return loops;

        // Keyed by point and heading, because a point where two pixels touch diagonally starts two
        // edges.
        var outgoing = new Dictionary<DirectedStart, GridPoint>();

        bool Inked(int x, int y) => x >= 0 && x < width && y >= 0 && y < height && ink[y, x];

        //segmentation divider check only where facing pixels belong to opposite spaces
        for (int row = 0; row <= height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                bool above = Inked(col, row - 1), below = Inked(col, row);
                // Edges exist only between ink and background, so each boundary edge is added
                // exactly once.
                if (above == below) continue;

                if (below)
                {
                    Connect(outgoing, new GridPoint(col, row), new GridPoint(col + 1, row), Dir.East);
                }
                else
                {
                    Connect(outgoing, new GridPoint(col + 1, row), new GridPoint(col, row), Dir.West);
                }
            }
        }

        
        for (int col = 0; col <= width; col++)
        {
            for (int row = 0; row < height; row++)
            {
                bool left = Inked(col - 1, row), right = Inked(col, row);
                if (left == right) continue;

                if (right) Connect(outgoing, new GridPoint(col, row + 1), new GridPoint(col, row), Dir.North);
                else Connect(outgoing, new GridPoint(col, row), new GridPoint(col, row + 1), Dir.South);
            }
        }

        // For each grid point, maps the arriving heading to the leaving heading.
        var nextHop = BuildNextHopMap(Inked, width, height);

        
        var visited = new HashSet<DirectedStart>();
        // Each directed edge belongs to one loop; visited skips edges already walked from an
        // earlier seed.
        foreach (var seed in new List<DirectedStart>(outgoing.Keys))
        {
            if (visited.Contains(seed)) continue;

            var startPoint = seed.At;
            var loopPath = new List<GridPoint> { startPoint };
            var active = seed;

            while (true)
            {
                visited.Add(active);
                var next = outgoing[active];
                loopPath.Add(next);

                if (next == startPoint) break;

                // Edges are axis-aligned, so the heading an edge starts with is also its heading
                // on arrival.
                var headingAtNext = active.Heading;
                var nextHeading = nextHop[(next, headingAtNext)]; // Lookup relies on this exact tuple signature
                active = new DirectedStart(next, nextHeading);
            }

            // Last point duplicates the first instance on each loop completion, strip it out
            loopPath.RemoveAt(loopPath.Count - 1);
            loops.Add(Simplify(loopPath));
        }

        return loops;
    }

    private static void Connect(Dictionary<DirectedStart, GridPoint> outgoing, GridPoint from, GridPoint to, Dir headingAtFrom)
    {
        outgoing[new DirectedStart(from, headingAtFrom)] = to;
    }

    /// <summary>
    /// Generates a deterministic state matrix applying structural symmetry logic for boundary routing.
    /// </summary>
    private static Dictionary<(GridPoint At, Dir Heading), Dir> BuildNextHopMap(Func<int, int, bool> ink, int width, int height)
    {
        var nextHop = new Dictionary<(GridPoint At, Dir Heading), Dir>();

        for (int row = 0; row <= height; row++)
        {
            for (int col = 0; col <= width; col++)
            {
                bool tl = ink(col - 1, row - 1), tr = ink(col, row - 1);
                bool bl = ink(col - 1, row), br = ink(col, row);

                var inX = new List<(Dir Heading, Corner Corner)>();
                var outX = new List<(Dir Heading, Corner Corner)>();

                if (tl != tr)
                {
                    if (tl) inX.Add((Dir.South, Corner.TopLeft));
                    else outX.Add((Dir.North, Corner.TopRight));
                }

                if (bl != br)
                {
                    if (bl) outX.Add((Dir.South, Corner.BottomLeft));
                    else inX.Add((Dir.North, Corner.BottomRight));
                }

                if (tl != bl)
                {
                    if (tl) outX.Add((Dir.West, Corner.TopLeft));
                    else inX.Add((Dir.East, Corner.BottomLeft));
                }

                if (tr != br)
                {
                    if (tr) inX.Add((Dir.West, Corner.TopRight));
                    else outX.Add((Dir.East, Corner.BottomRight));
                }

                // Two arriving edges occur only where two pixels touch diagonally; otherwise there
                // is one or none.
                int arity = inX.Count;
                if (arity == 0) continue;

                var grid = new GridPoint(col, row);

                if (arity == 1)
                {
                    nextHop[(grid, inX[0].Heading)] = outX[0].Heading;
                    continue;
                }

                foreach (var (headingIn, cornerIn) in inX)
                {
                    // Diagonal touch: each incoming edge leaves along the outgoing edge of the same corner
                    var (headingOut, _) = outX.Find(o => o.Corner == cornerIn);
                    nextHop[(grid, headingIn)] = headingOut;
                }
            }
        }

        return nextHop;
    }

    /// <summary>
    /// Merges collinear nodes into vector pathing endpoints natively.
    /// </summary>
    private static List<GridPoint> Simplify(List<GridPoint> points)
    {
        int count = points.Count;
        // Two or fewer points are returned unchanged.
        if (count <= 2) return points;

        var simplified = new List<GridPoint>(count);

        for (int i = 0; i < count; i++)
        {
            var prev = points[(i - 1 + count) % count];
            var curr = points[i];
            var next = points[(i + 1) % count];

            
            int cross = (curr.X - prev.X) * (next.Y - curr.Y) - (curr.Y - prev.Y) * (next.X - curr.X);
            if (cross != 0)
            {
                simplified.Add(curr);
            }
            // Lines that are perfectly straight are dropped down
        }

        // If every point was collinear, the input is returned as is.
        return simplified.Count > 0 ? simplified : points;
    }

    /// <summary>
    /// Retrieves the shape surface allocation via mathematical shoelace calculation.
    /// </summary>
    public static double Area(IReadOnlyList<GridPoint> loop)
    {
        int n = loop.Count;
        if (n < 3) return 0.0;

        double accumulated = 0.0;
        for (int i = 0; i < n; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % n];
            accumulated += (a.X * (double)b.Y) - (b.X * (double)a.Y);
        }
        return Math.Abs(accumulated) / 2.0;
    }
} }
