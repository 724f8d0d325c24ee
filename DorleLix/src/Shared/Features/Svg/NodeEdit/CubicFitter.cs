using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

/// <summary>
/// Fits one cubic segment to a run of points.
/// </summary>
internal static class CubicFitter
{
    /// <summary>
    /// The cubic that best follows the given run.
    ///
    /// Tangent directions are fixed rather than searched for; only the lengths
    /// of the two controls are fitted.
    /// </summary>
    public static (Point ControlOut, Point ControlIn) Fit(
        IReadOnlyList<Point> points,
        Point startDirection,
        Point endBackDirection)
    {
        // The run needs at least two points. Start and end are kept exactly and only the interior
        // is fitted.
        var start = points[0];
        var end = points[^1];

        // For example, points (0,0), (1,0), (3,0) have chords 1 and 2, giving parameters 0, 1/3
        // and 1.
        var parameters = ChordLengthParameters(points);
        var (controlOut, controlIn) = Solve(points, parameters, start, end, startDirection, endBackDirection);

        // The first solve uses chord-length parameters; each pass then moves every
        // interior point's parameter by one Newton-Raphson step and solves again.
        for (int iteration = 0; iteration < 4; iteration++)
        {
            var cubic = new Cubic(start, controlOut, controlIn, end);

            // The end parameters stay at 0 and 1, so the curve still passes through the first and
            // last points.
            for (int i = 1; i < points.Count - 1; i++)
                parameters[i] = Reparameterize(cubic, points[i], parameters[i]);

            (controlOut, controlIn) =
                Solve(points, parameters, start, end, startDirection, endBackDirection);
        }

        return (controlOut, controlIn);
    }

    /// <summary>Parameters spaced by accumulated chord length rather than by index.</summary>
    /// <remarks>
    /// When the run has no length at all the parameters fall back to even spacing.
    /// </remarks>
    private static double[] ChordLengthParameters(IReadOnlyList<Point> points)
    {
        var parameters = new double[points.Count];

        for (int i = 1; i < points.Count; i++)
            parameters[i] = parameters[i - 1] + PathMath.Distance(points[i], points[i - 1]);

        double total = parameters[^1];

        for (int i = 1; i < parameters.Length; i++)
            parameters[i] = total > 1e-9 ? parameters[i] / total : (double)i / (parameters.Length - 1);

        return parameters;
    }

    /// <summary>
    /// The two controls that minimise the distance to the points at the given
    /// parameters, given fixed tangent directions.
    ///
    /// The Schneider formulation: with C1 = p0 + alpha·t0 and C2 = p3 + beta·t1 the
    /// curve has two unknowns, the lengths alpha and beta, and the 2×2 normal
    /// equations are solved by Cramer's rule.
    /// </summary>
    private static (Point ControlOut, Point ControlIn) Solve(
        IReadOnlyList<Point> points,
        double[] u,
        Point p0,
        Point p3,
        Point tangent0,
        Point tangent1)
    {
        double aa = 0, ab = 0, bb = 0, ac = 0, bc = 0;

        for (int i = 0; i < points.Count; i++)
        {
            double t = u[i], s = 1 - t;
            double b0 = s * s * s;
            double b1 = 3 * t * s * s;
            double b2 = 3 * t * t * s;
            double b3 = t * t * t;

            // The curve's derivatives with respect to alpha and beta. These are the columns of the
            // least-squares system.
            var a0 = PathMath.Scale(tangent0, b1);
            var b0v = PathMath.Scale(tangent1, b2);

            aa += PathMath.Dot(a0, a0);
            ab += PathMath.Dot(a0, b0v);
            bb += PathMath.Dot(b0v, b0v);

            // This is the point minus the curve with alpha = beta = 0, where C1 = p0 and C2 = p3.
            var remainder = PathMath.Sub(points[i], PathMath.Add(PathMath.Scale(p0, b0 + b1), PathMath.Scale(p3, b2 + b3)));

            ac += PathMath.Dot(a0, remainder);
            bc += PathMath.Dot(b0v, remainder);
        }

        // Alpha and beta scale the directions exactly as passed. They are lengths only when the
        // directions are unit vectors.
        double chord = PathMath.Distance(p0, p3);
        double determinant = aa * bb - ab * ab;

        double alpha = 0, beta = 0;

        // The system is singular when the tangents are parallel, or when every parameter is 0 or
        // 1. A two-point run is singular for that reason and takes the chord/3 fallback.
        if (Math.Abs(determinant) > 1e-12)
        {
            alpha = (ac * bb - bc * ab) / determinant;
            beta = (aa * bc - ab * ac) / determinant;
        }

        // Negative or collapsed lengths would make the curve run away from its
        // own points before coming back; a third of the chord is the fallback.
        double floor = 1e-6 * chord;

        // Both lengths are reset together even if only one fails, so the fallback is always
        // symmetric.
        if (alpha < floor || beta < floor)
            alpha = beta = chord / 3;

        return (
            PathMath.Add(p0, PathMath.Scale(tangent0, alpha)),
            PathMath.Add(p3, PathMath.Scale(tangent1, beta)));
    }

    /// <summary>One Newton-Raphson step on the parameter of a single point.</summary>
    /// <remarks>
    /// With Q the curve, the step is taken on (Q(t) - p) · Q'(t) and the result is
    /// clamped to [0, 1].
    /// </remarks>
    private static double Reparameterize(Cubic cubic, Point point, double t)
    {
        var difference = PathMath.Sub(cubic.At(t), point);
        var derivative = cubic.FirstDerivative(t);
        var secondDerivative = cubic.SecondDerivative(t);

        double numerator = PathMath.Dot(difference, derivative);
        // This is the derivative of (Q − p)·Q′, so the step is a full Newton step, not a gradient
        // step.
        double denominator = PathMath.Dot(derivative, derivative) + PathMath.Dot(difference, secondDerivative);

        // Where the step is undefined, the parameter keeps its previous value.
        if (Math.Abs(denominator) < 1e-12)
            return t;

        return Math.Clamp(t - numerator / denominator, 0, 1);
    }
}
