using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

/// <summary>
/// A cubic Bezier segment with its endpoints resolved.
/// </summary>
internal readonly record struct Cubic(Point P0, Point C1, Point C2, Point P3)
{
    /// <summary>
    /// The segment between two nodes, as cubic.
    ///
    /// A segment with handles is one cubic; with none it is a straight line, whose
    /// controls sit on the chord so every query below degenerates to lerp.
    /// </summary>
    public static Cubic Between(PathNode from, PathNode to)
    {
        // If only one side has a handle, the missing control collapses onto its own endpoint. That
        // is why the tangent queries search past C1 and C2.
        if (from.HandleOut.HasValue || to.HandleIn.HasValue)
        {
            return new Cubic(
                from.Position,
                from.HandleOut ?? from.Position,
                to.HandleIn ?? to.Position,
                to.Position);
        }

        // Controls at thirds give uniform speed, so At(t) equals the lerp. For example, (0,0) to
        // (3,0) gets controls (1,0) and (2,0), and At(0.5) is (1.5,0).
        return new Cubic(
            from.Position,
            PathMath.Lerp(from.Position, to.Position, 1.0 / 3.0),
            PathMath.Lerp(from.Position, to.Position, 2.0 / 3.0),
            to.Position);
    }

    public Point At(double t)
    {
        double u = 1 - t;
        // Bernstein weights sum to 1. At t = 0.5 they are 1/8, 3/8, 3/8 and 1/8.
        double b0 = u * u * u, b1 = 3 * u * u * t, b2 = 3 * u * t * t, b3 = t * t * t;
        return new Point(
            b0 * P0.X + b1 * C1.X + b2 * C2.X + b3 * P3.X,
            b0 * P0.Y + b1 * C1.Y + b2 * C2.Y + b3 * P3.Y);
    }

    public Point FirstDerivative(double t)
    {
        double u = 1 - t;
        // At t = 0 this is 3·(C1 − P0), which is the zero vector when C1 sits on P0.
        double c0 = 3 * u * u, c1 = 6 * u * t, c2 = 3 * t * t;
        return new Point(
            c0 * (C1.X - P0.X) + c1 * (C2.X - C1.X) + c2 * (P3.X - C2.X),
            c0 * (C1.Y - P0.Y) + c1 * (C2.Y - C1.Y) + c2 * (P3.Y - C2.Y));
    }

    public Point SecondDerivative(double t)
    {
        double u = 1 - t;
        double c0 = 6 * u, c1 = 6 * t;
        return new Point(
            c0 * (C2.X - 2 * C1.X + P0.X) + c1 * (P3.X - 2 * C2.X + C1.X),
            c0 * (C2.Y - 2 * C1.Y + P0.Y) + c1 * (P3.Y - 2 * C2.Y + C1.Y));
    }

    /// <summary>The two halves of the curve at <paramref name="t"/>.</summary>
    /// <remarks>De Casteljau. Each half's endpoints are the original's.</remarks>
    public (Cubic First, Cubic Last) Split(double t)
    {
        var p01 = PathMath.Lerp(P0, C1, t);
        var p12 = PathMath.Lerp(C1, C2, t);
        var p23 = PathMath.Lerp(C2, P3, t);

        var p012 = PathMath.Lerp(p01, p12, t);
        var p123 = PathMath.Lerp(p12, p23, t);

        var p0123 = PathMath.Lerp(p012, p123, t);

        // Both halves share p0123, which equals At(t). Splitting keeps the joint continuous.
        return (new Cubic(P0, p01, p012, p0123), new Cubic(p0123, p123, p23, P3));
    }

    /// <summary>
    /// The first tangent leaving the start of the curve that is not degenerate.
    ///
    /// A control may sit on an endpoint, so querying C1 alone is not enough. If
    /// every point coincides with P0 the segment has no direction and a zero
    /// vector is returned.
    /// </summary>
    public Point StartTangent()
    {
        foreach (var candidate in new[] { C1, C2, P3 })
        {
            var tangent = PathMath.Sub(candidate, P0);

            // The threshold is absolute, in the curve's own units, not relative to its size.
            if (PathMath.Length(tangent) > 1e-9)
                return tangent;
        }

        return default;
    }

    /// <returns>The tangent entering the end of the curve; see <see cref="StartTangent"/> for why there is a search.</returns>
    public Point EndTangent()
    {
        foreach (var candidate in new[] { C2, C1, P0 })
        {
            var tangent = PathMath.Sub(P3, candidate);

            if (PathMath.Length(tangent) > 1e-9)
                return tangent;
        }

        return default;
    }

    /// <param name="point">Tested point.</param>
    /// <param name="distance">Receives the distance at the returned parameter.</param>
    /// <returns>The parameter of the point on the curve nearest <paramref name="point"/>.</returns>
    /// <remarks>
    /// Coarsely by sampling, then by golden-section search around the best sample.
    ///
    /// The search alone would find a local minimum that is not the nearest point
    /// once the curve doubles back; the samples pick the right neighbourhood first.
    /// </remarks>
    public double ClosestParameter(Point point, out double distance)
    {
        // The samples cover 33 parameters, 0 to 1 inclusive, in steps of 1/32.
        const int Samples = 32;

        int best = 0;
        double bestDistance = double.MaxValue;

        for (int sample = 0; sample <= Samples; sample++)
        {
            double d = PathMath.Distance(At(sample / (double)Samples), point);

            if (d < bestDistance)
            {
                bestDistance = d;
                best = sample;
            }
        }

        // The bracket spans the best sample's neighbours, so it is at most 2/32 wide and clipped
        // at the ends. For example, best = 0 gives [0, 1/32].
        double lo = Math.Max(0, best - 1) / (double)Samples;
        double hi = Math.Min(Samples, best + 1) / (double)Samples;

        double ratio = (Math.Sqrt(5) - 1) / 2;

        // Each pass keeps about 0.618 of the bracket. After 40 passes, 2/32 shrinks to about
        // 3e-10.
        for (int i = 0; i < 40; i++)
        {
            double c = hi - ratio * (hi - lo);
            double d = lo + ratio * (hi - lo);

            if (PathMath.Distance(At(c), point) < PathMath.Distance(At(d), point))
                hi = d;
            else
                lo = c;
        }

        double t = (lo + hi) / 2;
        distance = PathMath.Distance(At(t), point);

        return t;
    }

    public Cubic Transform(Matrix matrix) =>
        new(
            matrix.Transform(P0),
            matrix.Transform(C1),
            matrix.Transform(C2),
            matrix.Transform(P3));
}
