using Avalonia;
using System;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Mathematics of interactive floating-selection transforms. Pure 2D math — no Avalonia
/// controls, no SVG documents; fully unit-testable.
/// </summary>
public static class SelectionTransformMath
{
    /// <summary>Denominators below this are considered degenerate (grip at the anchor).</summary>
    public const double MinScaleDenominatorMm = 0.01;

    /// <summary>Rotation increment applied while Shift is held.</summary>
    public const double RotationSnapDegrees = 15.0;

    /// <summary>Translation with the drag delta.</summary>
    public static Matrix CreateMoveDelta(Point start, Point current)
    {
        // Delta is relative to the drag start, not to the previous pointer sample, so each call
        // gives the whole move so far.
        return Matrix.CreateTranslation(current.X - start.X, current.Y - start.Y);
    }

    /// <summary>
    /// Anchored per-axis scale about <paramref name="anchor"/>. Factors are ratios of grip
    /// distances to the anchor. Uniform transforms use the dominant axis for both factors,
    /// keeping the sign of each scaled axis so reflections stay reflections. An axis whose
    /// grip is closer than <see cref="MinScaleDenominatorMm"/> to the anchor keeps factor 1.
    /// </summary>
    public static Matrix CreateScaleDelta(Point anchor, Point start, Point current, bool scaleX, bool scaleY, bool uniform)
    {
        double fx = scaleX ? ComputeAxisFactor(anchor.X, start.X, current.X) : 1.0;
        double fy = scaleY ? ComputeAxisFactor(anchor.Y, start.Y, current.Y) : 1.0;
        if (uniform)
        {
            // The dominant axis is picked by absolute value, e.g. fx = 1.5 and fy = -0.8 give
            // magnitude 1.5, so fx = 1.5 and fy = -1.5.
            double magnitude = scaleX && scaleY
                ? Math.Max(Math.Abs(fx), Math.Abs(fy))
                : Math.Abs(scaleX ? fx : fy);
            // An axis that is not being dragged takes the positive magnitude, so it scales but
            // never mirrors.
            fx = scaleX ? Math.CopySign(magnitude, fx) : magnitude;
            fy = scaleY ? Math.CopySign(magnitude, fy) : magnitude;
        }

        // Avalonia multiplies row vectors, so these apply left to right: anchor to origin, scale,
        // back. The anchor point stays fixed.
        return Matrix.CreateTranslation(-anchor.X, -anchor.Y)
            * Matrix.CreateScale(fx, fy)
            * Matrix.CreateTranslation(anchor.X, anchor.Y);
    }

    private static double ComputeAxisFactor(double anchor, double start, double current)
    {
        double denominator = start - anchor;
        // A grip within 0.01 of the anchor would divide by almost zero, so that axis is left
        // unscaled.
        if (Math.Abs(denominator) < MinScaleDenominatorMm)
        {
            return 1.0;
        }

        // Example: anchor 10, start 20, current 30 gives 2. Current 0 gives -1, which is a
        // reflection.
        return (current - anchor) / denominator;
    }

    /// <summary>
    /// Rotation about <paramref name="center"/> by the angle from (start - center) to
    /// (current - center), optionally snapped to <see cref="RotationSnapDegrees"/> increments.
    /// Returns identity when either grip vector is degenerate.
    /// </summary>
    public static Matrix CreateRotateDelta(Point center, Point start, Point current, bool snap)
    {
        Vector a = start - center;
        Vector b = current - center;
        if (Length(a) < MinScaleDenominatorMm || Length(b) < MinScaleDenominatorMm)
        {
            return Matrix.Identity;
        }

        // Atan2(cross, dot) gives the signed angle between the vectors in (-π, π]. The vector
        // lengths cancel out.
        double angle = Math.Atan2(Cross(a, b), Dot(a, b));
        if (snap)
        {
            double step = Matrix.ToRadians(RotationSnapDegrees);
            // Example: 20° snaps to 15° and 23° snaps to 30°.
            angle = Math.Round(angle / step) * step;
        }

        return Matrix.CreateTranslation(-center.X, -center.Y)
            * Matrix.CreateRotation(angle)
            * Matrix.CreateTranslation(center.X, center.Y);
    }

    private static double Cross(Vector a, Vector b) => a.X * b.Y - a.Y * b.X;

    private static double Dot(Vector a, Vector b) => a.X * b.X + a.Y * b.Y;

    private static double Length(Vector v) => Math.Sqrt(v.X * v.X + v.Y * v.Y);
}
