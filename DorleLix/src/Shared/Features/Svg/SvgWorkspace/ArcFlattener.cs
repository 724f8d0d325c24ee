/*
 * Converts an SVG elliptical arc from endpoint form to center form and samples it as a polyline.
 * Flatten enlarges radii that are too small to reach both endpoints and solves for the center. It
 * takes the start angle and signed sweep from VectorAngle, then yields evenly spaced points whose
 * last one falls on the end point, apart from rounding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Svg.Pathing;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace
{
    /// <summary>
    /// Flattens an SVG elliptical arc (SVG 1.1 Appendix F.6 endpoint parameterization) into
    /// straight segments ending on the arc's endpoint
    /// (https://www.w3.org/TR/SVG11/implnote.html#ArcConversionEndpointToCenter).</summary>
    internal static class ArcFlattener
    {
        /// <summary>
        /// A non-degenerate arc always yields exactly this many points, whatever its size; the
        /// start point is never yielded.
        /// </summary>
        private const int Segments = 24;

        public static IEnumerable<PointF> Flatten(PointF start, PointF end, float radiusX, float radiusY,
            float angleDegrees, SvgArcSize size, SvgArcSweep sweep)
        {
            double rx = Math.Abs(radiusX), ry = Math.Abs(radiusY);
            // A near-zero radius or coincident endpoints reduces the arc to a single straight
            // segment to the end point.
            if (rx < 1e-6 || ry < 1e-6 || (start.X == end.X && start.Y == end.Y))
            {
                yield return end;
                yield break;
            }

            double angle = angleDegrees * Math.PI / 180.0;
            double cosPhi = Math.Cos(angle), sinPhi = Math.Sin(angle);

            // Step 1: rotate the supplied endpoints into nominal ellipse space.
            double x1 = (start.X - end.X) / 2.0;
            double y1 = (start.Y - end.Y) / 2.0;
            double x1p = cosPhi * x1 + sinPhi * y1;
            double y1p = -sinPhi * x1 + cosPhi * y1;

            // Step 2: correct out of range radii (F.6.6.2)
            double rCheck = (x1p * x1p) / (rx * rx) + (y1p * y1p) / (ry * ry);
            // A value above 1 means the ellipse cannot span both endpoints; scaling by its square
            // root brings it to exactly 1. For example, a value of 4 doubles both radii, and the
            // center then lands on the midpoint.
            if (rCheck > 1.0)
            {
                double scale = Math.Sqrt(rCheck);
                rx *= scale;
                ry *= scale;
            }

            // Step 3: compute the transformed center (F.6.5.2)
            bool largeArc = size == SvgArcSize.Large;
            bool sweepPositive = sweep == SvgArcSweep.Positive;
            double rx2 = rx * rx, ry2 = ry * ry;
            double x1p2 = x1p * x1p, y1p2 = y1p * y1p;
            // After that scaling, rounding can leave this slightly negative, and the clamp keeps
            // Math.Sqrt from returning NaN.
            double numerator = Math.Max(0.0, rx2 * ry2 - rx2 * y1p2 - ry2 * x1p2);
            double denominator = rx2 * y1p2 + ry2 * x1p2;
            // Two centers fit the endpoints, and this sign chooses between them: matching flags
            // take the negative root.
            double coefficient = (largeArc == sweepPositive ? -1.0 : 1.0) * Math.Sqrt(denominator == 0.0 ? 0.0 : numerator / denominator);
            double cxp = coefficient * (rx * y1p / ry);
            double cyp = -coefficient * (ry * x1p / rx);

            // Step 4: find the actual center from the transformed center.
            double cx = cosPhi * cxp - sinPhi * cyp + (start.X + end.X) / 2.0;
            double cy = sinPhi * cxp + cosPhi * cyp + (start.Y + end.Y) / 2.0;

            double theta1 = VectorAngle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
            double deltaTheta = VectorAngle((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
            // Wrapping by a full turn makes the sweep direction agree with the sweep flag while
            // keeping the same end angle.
            if (!sweepPositive && deltaTheta > 0) deltaTheta -= 2 * Math.PI;
            else if (sweepPositive && deltaTheta < 0) deltaTheta += 2 * Math.PI;

            // Step 5: sample the arc at evenly spaced angles.
            for (int i = 1; i <= Segments; i++)
            {
                double theta = theta1 + deltaTheta * i / (double)Segments;
                double nominalX = cx + rx * cosPhi * Math.Cos(theta) - ry * sinPhi * Math.Sin(theta);
                double nominalY = cy + rx * sinPhi * Math.Cos(theta) + ry * cosPhi * Math.Sin(theta);
                yield return new PointF((float)nominalX, (float)nominalY);
            }
        }

        private static double VectorAngle(double ux, double uy, double vx, double vy)
        {
            double dot = ux * vx + uy * vy;
            double magnitude = Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy);
            // The clamp stops rounding from pushing the ratio past ±1, where Math.Acos would
            // return NaN.
            double angle = Math.Acos(Math.Clamp(dot / magnitude, -1.0, 1.0));
            // Math.Acos only gives 0 to π, so the sign of the cross product supplies the turning
            // direction.
            if (ux * vy - uy * vx < 0)
                angle = -angle;
            return angle;
        }
    }
}
