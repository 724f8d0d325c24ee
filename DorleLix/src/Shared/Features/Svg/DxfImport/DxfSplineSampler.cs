using IxMilia.Dxf.Entities;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>
/// Samples DXF SPLINE entities. DXF files usually contain only the control points, degree and knot
/// vector of a spline: the rendering engine is expected to evaluate the NURBS curve. If that
/// evaluation is skipped, the control polygon appears in place of a smooth curve, which is a
/// visible defect on imported drawings.
/// </summary>
internal static class DxfSplineSampler
{
    // A spline with many spans is sampled more coarsely so densely nested splines cannot dominate
    // the conversion time.
    private const int MaxPoints = 20000;
    private const int MinStepsPerSpan = 4;
    private const int MaxStepsPerSpan = 48;

    /// <summary>
    /// Returns the sampled polyline in DXF coordinates. With too few control points it returns the
    /// fit points, or the raw control points if fewer than two fit points exist.
    /// </summary>
    public static List<Vec3> Sample(DxfSpline spline)
    {
        List<Vec3> control = spline.ControlPoints
            .Select(c => new Vec3(c.Point.X, c.Point.Y, c.Point.Z)).ToList();
        // A degree of zero or less is treated as 1, so the knot count and span loop below stay
        // valid.
        int degree = Math.Max(1, spline.DegreeOfCurve);
        if (control.Count <= degree)
        {
            // Too few control points for the curve; use the fit points if they exist.
            var fit = spline.FitPoints.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList();
            return fit.Count >= 2 ? fit : control;
        }

        // Non-positive weights are read as 1, which keeps each weighted sum in Evaluate from
        // cancelling to zero.
        double[] weights = control.Count == spline.ControlPoints.Count
            ? spline.ControlPoints.Select(c => c.Weight > 0 ? c.Weight : 1d).ToArray()
            : Enumerable.Repeat(1d, control.Count).ToArray();
        // The result always has controlCount + degree + 1 entries, which the span loop and
        // Evaluate index into.
        double[] knots = ResolveKnots(spline.KnotValues, control.Count, degree);

        int highestIndex = control.Count - 1;
        var spans = new List<int>();
        // Only spans of non-zero length are sampled. Repeated knots, such as the clamped ends,
        // give empty spans that are skipped.
        for (int span = degree; span <= highestIndex; span++)
        {
            if (knots[span + 1] > knots[span])
            {
                spans.Add(span);
            }
        }
        if (spans.Count == 0)
        {
            return control;
        }

        // With 100 spans, 20000 / 100 = 200 is clamped to 48 steps. With 10000 spans, 2 is raised
        // to 4, giving 40001 points, so MaxPoints can be exceeded above 5000 spans.
        int stepsPerSpan = Math.Clamp(MaxPoints / spans.Count, MinStepsPerSpan, MaxStepsPerSpan);
        var points = new List<Vec3>(spans.Count * stepsPerSpan + 1);
        foreach (int span in spans)
        {
            double spanStart = knots[span];
            double spanEnd = knots[span + 1];
            for (int step = 0; step < stepsPerSpan; step++)
            {
                // The step stops before stepsPerSpan, so a span's end is produced only as the next
                // span's start. Shared points are never duplicated.
                double u = spanStart + (spanEnd - spanStart) * step / stepsPerSpan;
                points.Add(Evaluate(control, weights, knots, degree, u));
            }
        }
        // The curve end is added once here, at the end of the last span.
        points.Add(Evaluate(control, weights, knots, degree, knots[highestIndex + 1]));
        return points;
    }

    private static double[] ResolveKnots(IList<double> knots, int controlCount, int degree)
    {
        int expected = controlCount + degree + 1;
        if (knots.Count == expected && IsNonDecreasing(knots))
        {
            return knots.ToArray();
        }

        // DXF sometimes omits the vector. The uniform clamped distribution keeps the curve usable.
        var fallback = new double[expected];
        int internalCount = controlCount - degree;
        for (int i = 0; i < expected; i++)
        {
            // Example: 5 control points of degree 3 give 9 knots: 0,0,0,0,1,2,2,2,2.
            fallback[i] = i <= degree ? 0 : Math.Min(i - degree, internalCount);
        }
        return fallback;
    }

    private static bool IsNonDecreasing(IList<double> values)
    {
        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] < values[i - 1])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Evaluates a point on a rational B-spline.
    /// </summary>
    private static Vec3 Evaluate(IReadOnlyList<Vec3> control, double[] weights, double[] knots, int degree, double u)
    {
        int n = control.Count - 1;
        int span = FindSpan(n, degree, u, knots);
        double[] basis = BasisFunctions(span, u, degree, knots);

        double x = 0, y = 0, z = 0, weightSum = 0;
        for (int j = 0; j <= degree; j++)
        {
            int index = span - degree + j;
            double w = basis[j] * weights[index];
            x += w * control[index].X;
            y += w * control[index].Y;
            z += w * control[index].Z;
            weightSum += w;
        }

        // If the weighted basis sums to almost zero, the control point at the span is returned
        // rather than dividing by it.
        if (Math.Abs(weightSum) < 1e-15)
        {
            return control[span];
        }
        return new Vec3(x / weightSum, y / weightSum, z / weightSum);
    }

    private static int FindSpan(int n, int degree, double u, double[] knots)
    {
        // The search below uses half-open intervals and would never match u at the final knot, so
        // that case maps to the last span.
        if (u >= knots[n + 1]) return n;
        if (u <= knots[degree]) return degree;
        int low = degree;
        int high = n + 1;
        int mid = (low + high) / 2;
        // Binary search keeping knots[low] <= u < knots[high].
        while (u < knots[mid] || u >= knots[mid + 1])
        {
            if (u < knots[mid])
            {
                high = mid;
            }
            else
            {
                low = mid;
            }
            mid = (low + high) / 2;
        }
        return mid;
    }

    /// <summary>
    /// Computes the non-zero B-spline basis functions at a given span.
    /// </summary>
    private static double[] BasisFunctions(int span, double u, int degree, double[] knots)
    {
        var value = new double[degree + 1];
        var left = new double[degree + 1];
        var right = new double[degree + 1];
        value[0] = 1.0;
        for (int j = 1; j <= degree; j++)
        {
            left[j] = u - knots[span + 1 - j];
            right[j] = knots[span + j] - u;
            double saved = 0.0;
            for (int r = 0; r < j; r++)
            {
                double denominator = right[r + 1] + left[j - r];
                // Repeated knots make the denominator zero, and that term becomes 0 instead of
                // NaN.
                double temporary = Math.Abs(denominator) < 1e-15 ? 0.0 : value[r] / denominator;
                value[r] = saved + right[r + 1] * temporary;
                saved = left[j - r] * temporary;
            }
            value[j] = saved;
        }
        return value;
    }
}
