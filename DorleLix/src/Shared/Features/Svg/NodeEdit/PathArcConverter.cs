/*
 * Turns an elliptical arc given in SVG endpoint form (two endpoints, radii, rotation, and
 * large-arc and sweep flags) into cubic Bézier segments. It works out the ellipse center, the
 * start angle and the signed span in the ellipse's own rotated frame. It then splits the span into
 * pieces of at most a quarter turn and builds each piece from the ellipse point and tangent at its
 * two ends.
 */
using System;
using System.Collections.Generic;
using Avalonia;

namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

internal static class PathArcConverter
{
    public static List<(Point Control1, Point Control2, Point End)>? ToCubics(
        Point start,
        Point end,
        double radiusX,
        double radiusY,
        double angleDegrees,
        bool largeArc,
        bool sweepPositive)
    {
        var rx = Math.Abs(radiusX);
        var ry = Math.Abs(radiusY);
        // Coincident endpoints return an empty list, so nothing is drawn; near-zero radii return
        // null, which the path reader turns into a straight line.
        if (PathMath.AreClose(start, end, 1e-12))
        {
            return [];
        }

        if (rx < 1e-9 || ry < 1e-9)
        {
            return null;
        }

        var phi = angleDegrees * Math.PI / 180.0;
        var cosPhi = Math.Cos(phi);
        var sinPhi = Math.Sin(phi);

        // The half chord between the endpoints is rotated by −phi so that the rest of the math
        // runs in axis-aligned ellipse coordinates.
        var dx = (start.X - end.X) / 2;
        var dy = (start.Y - end.Y) / 2;
        var x1p = cosPhi * dx + sinPhi * dy;
        var y1p = -sinPhi * dx + cosPhi * dy;

        // A lambda above 1 means the radii are too small to reach both endpoints, so both radii
        // are scaled up just enough. The numerator below then clamps to 0, which puts the center
        // on the chord midpoint.
        var lambda = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
        if (lambda > 1)
        {
            var scale = Math.Sqrt(lambda);
            rx *= scale;
            ry *= scale;
        }

        var rx2 = rx * rx;
        var ry2 = ry * ry;
        var numerator = Math.Max(0, rx2 * ry2 - rx2 * y1p * y1p - ry2 * x1p * x1p);
        var denominator = rx2 * y1p * y1p + ry2 * x1p * x1p;
        // The two flags choose which of the two possible centers is used.
        var sign = largeArc == sweepPositive ? -1 : 1;
        var coefficient = sign * Math.Sqrt(denominator == 0 ? 0 : numerator / denominator);

        var cxp = coefficient * (rx * y1p / ry);
        var cyp = -coefficient * (ry * x1p / rx);

        var cx = cosPhi * cxp - sinPhi * cyp + (start.X + end.X) / 2;
        var cy = sinPhi * cxp + cosPhi * cyp + (start.Y + end.Y) / 2;

        Point OnEllipse(double angle)
        {
            return new Point(
                cx + rx * cosPhi * Math.Cos(angle) - ry * sinPhi * Math.Sin(angle),
                cy + rx * sinPhi * Math.Cos(angle) + ry * cosPhi * Math.Sin(angle));
        }

        Point Derivative(double angle)
        {
            return new Point(
                -rx * cosPhi * Math.Sin(angle) - ry * sinPhi * Math.Cos(angle),
                -rx * sinPhi * Math.Sin(angle) + ry * cosPhi * Math.Cos(angle));
        }

        var theta1 = VectorAngle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
        var delta = VectorAngle(
            (x1p - cxp) / rx,
            (y1p - cyp) / ry,
            (-x1p - cxp) / rx,
            (-y1p - cyp) / ry);

        // Forces the sign of the span to match the sweep flag by adding or removing a full turn.
        if (!sweepPositive && delta > 0)
        {
            delta -= System.Math.PI * 2;
        }
        else if (sweepPositive && delta < 0)
        {
            delta += System.Math.PI * 2;
        }

        // Example: a half turn gives |delta|/(π/2) = 2, so two segments. The small subtraction
        // keeps rounding noise such as 2.0000000001 from adding a third segment.
        var segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-9));
        var step = delta / segments;
        // For a quarter-turn step this is 4/3·tan(π/8) ≈ 0.5523, the same value as Kappa in the
        // reader.
        var factor = 4.0 / 3.0 * Math.Tan(step / 4);
        var result = new List<(Point Control1, Point Control2, Point End)>(segments);

        for (var i = 0; i < segments; i++)
        {
            var a1 = theta1 + step * i;
            var a2 = a1 + step;
            // The first and last pieces use the exact input endpoints, so the chain joins its
            // neighbours without drift.
            var p1 = i == 0 ? start : OnEllipse(a1);
            var p2 = i == segments - 1 ? end : OnEllipse(a2);
            var d1 = Derivative(a1);
            var d2 = Derivative(a2);
            result.Add((
                new Point(p1.X + factor * d1.X, p1.Y + factor * d1.Y),
                new Point(p2.X - factor * d2.X, p2.Y - factor * d2.Y),
                p2));
        }

        return result;
    }

    /// <summary>
    /// Signed angle from u to v: the acos of the normalised dot product, clamped against rounding,
    /// with its sign taken from the cross product.
    /// </summary>
    private static double VectorAngle(double ux, double uy, double vx, double vy)
    {
        var dot = ux * vx + uy * vy;
        var magnitude = Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy);
        var angle = Math.Acos(Math.Clamp(dot / magnitude, -1, 1));
        return ux * vy - uy * vx < 0 ? -angle : angle;
    }
}
