/*
 * Assigns nine detected image points to the cells of a 3x3 grid. AssignCells picks the four
 * outermost points as corners and has ImageToGrid build a perspective mapping from the image onto
 * the grid. It then rounds each mapped point to the nearest cell and rejects the whole pattern
 * when any point falls outside the grid, lies too far from a cell centre, or lands in a cell that
 * is already taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

/// <summary>
/// Matches nine detected image points to the cells of a 3x3 calibration grid.
/// </summary>
public static class CalibrationGrid
{
    public const int PointCount = 9;
    /// <summary>
    /// Largest allowed offset, in cell units on each axis, between a mapped point and its nearest
    /// cell centre.
    /// </summary>
    private const double CellTolerance = 0.35;

    /// <summary>
    /// Same as the overload below, with the residual discarded.
    /// </summary>
    public static int[]? AssignCells(IReadOnlyList<Point> points)
        => AssignCells(points, out _);

    /// <summary>
    /// Returns the destination cell for each source point, or <c>null</c> when the pattern cannot be resolved.
    /// Also writes the summed distance of each mapped point from its cell centre, in cell units.
    /// </summary>
    public static int[]? AssignCells(IReadOnlyList<Point> points, out double residual)
    {
        // A failed match leaves the residual at its maximum, so a failure ranks worst in any
        // comparison of residuals.
        residual = double.MaxValue;
        if (points.Count != PointCount)
            return null;

        // With Y growing downward, the smallest X+Y is the top-left corner, the largest X-Y is
        // top-right, the largest X+Y is bottom-right and the smallest X-Y is bottom-left.
        var toGrid = ImageToGrid(
            points.MinBy(p => p.X + p.Y),
            points.MaxBy(p => p.X - p.Y),
            points.MaxBy(p => p.X + p.Y),
            points.MinBy(p => p.X - p.Y));

        if (toGrid is null)
            return null;

        var assigned = new int[PointCount];
        var used = new bool[PointCount];
        var totalError = 0.0;

        for (var i = 0; i < PointCount; i++)
        {
            var (cx, cy) = toGrid(points[i]);
            var ix = (int)Math.Round(cx);
            var iy = (int)Math.Round(cy);

            if (ix is < 0 or > 2 || iy is < 0 or > 2)
                return null;

            if (Math.Abs(cx - ix) > CellTolerance || Math.Abs(cy - iy) > CellTolerance)
                return null;

            // Row-major index, so grid position x=2, y=1 gives cell 5.
            var cell = iy * 3 + ix;
            if (used[cell])
                return null;

            used[cell] = true;
            assigned[i] = cell;
            // For example, a point mapped to (1.1, 1.9) takes cell 7 and adds about 0.14 to the
            // error.
            totalError += Math.Sqrt((cx - ix) * (cx - ix) + (cy - iy) * (cy - iy));
        }

        residual = totalError;
        return assigned;
    }

    /// <summary>
    /// Fits the projective transform that carries the unit-square corners (0,0), (1,0), (1,1),
    /// (0,1) onto the four given points. It returns a function that applies the inverse, so those
    /// points map to grid corners (0,0), (2,0), (2,2), (0,2).
    /// </summary>
    private static Func<Point, (double X, double Y)>? ImageToGrid(Point topLeft, Point topRight, Point bottomRight, Point bottomLeft)
    {
        var x0 = topLeft.X;
        var y0 = topLeft.Y;
        var x1 = topRight.X;
        var y1 = topRight.Y;
        var x2 = bottomRight.X;
        var y2 = bottomRight.Y;
        var x3 = bottomLeft.X;
        var y3 = bottomLeft.Y;

        var dx = x0 - x1 + x2 - x3;
        var dy = y0 - y1 + y2 - y3;
        var dx1 = x1 - x2;
        var dx2 = x3 - x2;
        var dy1 = y1 - y2;
        var dy2 = y3 - y2;

        var denominator = dx1 * dy2 - dx2 * dy1;
        // A near-zero value means topRight, bottomRight and bottomLeft are collinear or coincide,
        // so no fit exists.
        if (Math.Abs(denominator) < 1e-9)
            return null;

        var g = (dx * dy2 - dx2 * dy) / denominator;
        var h = (dx1 * dy - dx * dy1) / denominator;

        var a = x1 - x0 + g * x1;
        var d = x3 - x0 + h * x3;
        var c = x0;
        var b = y1 - y0 + g * y1;
        var e = y3 - y0 + h * y3;
        var f = y0;

        // These terms form the adjugate of the forward matrix, which inverts it up to a scale
        // factor that the division by w cancels.
        var inverseA = e - f * h;
        var inverseB = c * h - d;
        var inverseC = d * f - c * e;
        var inverseD = f * g - b;
        var inverseE = a - c * g;
        var inverseF = c * b - a * f;
        var inverseG = b * h - e * g;
        var inverseH = d * g - a * h;
        var inverseI = a * e - b * d;

        if (Math.Abs(inverseI) < 1e-9)
            return null;

        return p =>
        {
            var w = inverseG * p.X + inverseH * p.Y + inverseI;
            var px = (inverseA * p.X + inverseB * p.Y + inverseC) / w;
            var py = (inverseD * p.X + inverseE * p.Y + inverseF) / w;
            // Doubling the unit square puts the cell centres on the integers 0, 1 and 2.
            return (px * 2.0, py * 2.0);
        };
    }
}
