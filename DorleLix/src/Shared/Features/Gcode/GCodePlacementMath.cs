using Avalonia;
using System;

namespace DorleLix.Modules.Shared.Features.Gcode;

/// <summary>Pure placement math used by the on-canvas head-off G-code editor.</summary>
public static class GCodePlacementMath
{
    public const double MinScale = 0.01d;
    public const double MaxScale = 1000d;
    public const double MaxOffsetMm = 9999d;

    /// <summary>
    /// X adds straight through, but Y is subtracted from the canvas origin, so Y flips between
    /// G-code and canvas. Example: origin (10, 100), pivot (5, 5), placement (2, 3) gives (17, 92).
    /// </summary>
    public static Point PivotCanvasMm(GCodePlacement placement, Point pivotGcodeMm, Point canvasOriginMm)
    {
        return new Point(
            canvasOriginMm.X + pivotGcodeMm.X + placement.X,
            canvasOriginMm.Y - (pivotGcodeMm.Y + placement.Y));
    }

    /// <summary>
    /// Uniform scale resolved along the pointer's outward projection, so the object scale stays a real positive number.
    /// </summary>
    public static Matrix CreateUniformScaleDelta(
        Point anchor,
        Point start,
        Point current,
        double minFactor,
        double maxFactor)
    {
        var startVector = start - anchor;
        var currentVector = current - anchor;
        var denominator = startVector.X * startVector.X + startVector.Y * startVector.Y;
        // A start point within 0.01 mm of the anchor gives no usable direction, so no scale is
        // applied.
        if (denominator < 0.0001d)
            return Matrix.Identity;

        // Projection of the current vector onto the start vector, in multiples of the start
        // length. Example: start (10, 0), current (15, 5) gives 1.5. Dragging back past the anchor
        // goes negative and is clamped up to minFactor.
        var factor = (currentVector.X * startVector.X + currentVector.Y * startVector.Y) / denominator;
        // Math.Clamp throws when min exceeds max, so max is lifted to at least minFactor.
        factor = Math.Clamp(factor, minFactor, Math.Max(minFactor, maxFactor));
        return Matrix.CreateTranslation(-anchor.X, -anchor.Y)
               * Matrix.CreateScale(factor, factor)
               * Matrix.CreateTranslation(anchor.X, anchor.Y);
    }

    /// <summary>Factor range that keeps scale*newScale within [MinScale, MaxScale].</summary>
    public static (double MinFactor, double MaxFactor) ScaleFactorRange(double currentScale)
    {
        // Guards against division by zero or a negative scale. Example: scale 2 gives factors
        // (0.005, 500).
        var scale = Math.Max(currentScale, MinScale);
        return (MinScale / scale, MaxScale / scale);
    }

    /// <summary>Applies a design-surface (Y-down) delta around a canvas-mm (Y-up) pivot and maps it back to G-code space.</summary>
    public static GCodePlacement Apply(GCodePlacement current, Point pivotCanvasMm, Matrix delta)
    {
        // Scale and rotation are read from the first row only, which holds for uniform scale with
        // rotation.
        var scale = Math.Sqrt(delta.M11 * delta.M11 + delta.M12 * delta.M12);
        var angle = Math.Atan2(delta.M12, delta.M11);
        var pivot = delta.Transform(pivotCanvasMm);
        return Normalize(new GCodePlacement(
            current.X + (pivot.X - pivotCanvasMm.X),
            current.Y - (pivot.Y - pivotCanvasMm.Y),
            current.AngleDeg - angle * 180d / Math.PI,
            current.Scale * scale));
    }

    /// <summary>Clamps and rounds a placement into its valid ranges/precision.</summary>
    public static GCodePlacement Normalize(GCodePlacement placement)
    {
        // % keeps the sign, so the angle is folded into (-180, 180]. Example: 270 becomes -90, and
        // -540 becomes 180.
        var angle = placement.AngleDeg % 360d;
        if (angle > 180d)
            angle -= 360d;
        else if (angle <= -180d)
            angle += 360d;
        return new GCodePlacement(
            Round(Math.Clamp(placement.X, -MaxOffsetMm, MaxOffsetMm), 2),
            Round(Math.Clamp(placement.Y, -MaxOffsetMm, MaxOffsetMm), 2),
            Round(angle, 2),
            Round(Math.Clamp(placement.Scale, MinScale, MaxScale), 4));
    }

    /// <summary>
    /// Adding 0d turns negative zero into positive zero, so a rounded tiny negative never shows as
    /// -0.
    /// </summary>
    private static double Round(double value, int digits) => Math.Round(value, digits) + 0d;
}
