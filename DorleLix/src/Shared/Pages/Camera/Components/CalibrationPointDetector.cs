/*
 * Converts an encoded image into an 8-bit luminance buffer, then finds the nine ring-shaped dots
 * of a calibration grid in it. Binarize marks ink pixels against a local box average.
 * FindCandidates flood-fills the non-ink regions that ink fully encloses and treats each one as
 * the hole of a possible dot. MeasureRing casts rays from that hole's center to measure and score
 * the surrounding ring. Detect repeats this for each threshold pass and for both polarities, and
 * hands each candidate list to SelectPoints. SelectPoints removes overlaps and odd sizes, then
 * searches nine-point subsets for a grid that CalibrationGrid.AssignCells accepts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Avalonia;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

/// <summary>
/// Locates the dots of the calibration grid inside a photo of it.
/// </summary>
public static class CalibrationPointDetector
{
    /// <summary>
    /// Rays cast from each hole center, spaced 360/32 = 11.25 degrees apart.
    /// </summary>
    private const int RayCount = 32;

    /// <summary>
    /// Minimum gap, in gray levels, between a pixel and its local average before the pixel counts
    /// as ink.
    /// </summary>
    private const int MinContrast = 8;

    /// <summary>
    /// Caps the subset search at C(14,9) = 2002 combinations of nine.
    /// </summary>
    private const int MaxGridCandidates = 14;

    /// <summary>
    /// A hole of 4 pixels gives sqrt(4/π) ≈ 1.128 and passes, while 3 pixels gives ≈ 0.977 and
    /// fails, so partial results need holes of at least 4 pixels.
    /// </summary>
    private const double MinConfidentHoleRadius = 1.12;

    /// <summary>
    /// Threshold is the fraction below the local average a pixel must fall; 0.25 with an average of
    /// 200 requires a value under 150.
    /// </summary>
    private static readonly (double Threshold, bool Smooth)[] Passes =
        [(0.25, false), (0.12, true), (0.07, true)];

    /// <summary>
    /// HoleRadius is the radius of a circle with the hole's area, RingThickness is the median ring
    /// width along the rays, and Score lies between 0 and 1.
    /// </summary>
    public sealed record Candidate(Point Center, double HoleRadius, double RingThickness, double Score)
    {
        public double OuterRadius => HoleRadius + RingThickness;
    }

    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    public static bool TryDecodeGray(Stream encoded, out byte[] gray, out int width, out int height)
    {
        gray = [];
        width = height = 0;
        using var decoded = SKBitmap.Decode(encoded);
        if (decoded is not { Width: > 0, Height: > 0 })
            return false;

        // Forcing RGBA8888 makes the 4-bytes-per-pixel indexing below valid whatever format was
        // decoded.
        using var bitmap = decoded.ColorType == SKColorType.Rgba8888 ? decoded.Copy() : decoded.Copy(SKColorType.Rgba8888);
        if (bitmap is null)
            return false;

        width = bitmap.Width;
        height = bitmap.Height;
        var pixels = bitmap.GetPixelSpan();
        // Rows are addressed by RowBytes rather than width * 4, because a bitmap's rows may carry
        // padding.
        var stride = bitmap.RowBytes;
        gray = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                var p = row + x * 4; // RGBA8888
                // The weights sum to 1000, so white (255,255,255) maps to exactly 255 and the
                // result always fits a byte.
                gray[y * width + x] = (byte)((pixels[p] * 299 + pixels[p + 1] * 587 + pixels[p + 2] * 114) / 1000);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the 9 dots in image coordinates; fewer entries
    /// when no grid of nine could be identified.
    /// </summary>
    public static IReadOnlyList<Point> Detect(byte[] gray, int width, int height)
    {
        // A buffer shorter than width * height would be indexed out of range, so it yields no
        // points.
        if (width <= 0 || height <= 0 || gray.Length < width * height)
            return [];

        // Passes run from the strictest threshold to the loosest; the first that
        // recovers all nine dots wins, otherwise the largest partial result is kept.
        IReadOnlyList<Point> best = [];
        foreach (var (threshold, smooth) in Passes)
        {
            // Darker than background is tried first, then the inverted image.
            foreach (var inverted in (bool[])[false, true])
            {
                var selected = SelectPoints(FindCandidates(gray, width, height, inverted, threshold, smooth));
                if (selected.Count == 9)
                    return selected;
                if (selected.Count > best.Count)
                    best = selected;
            }
        }
        return best;
    }

    /// <summary>
    /// Discards overlapping candidates and those clearly bigger or smaller than the rest,
    /// keeps groups of 9 that fit in the grid, and returns the combination whose sizes are most
    /// consistent.
    /// </summary>
    internal static IReadOnlyList<Point> SelectPoints(IReadOnlyList<Candidate> candidates)
    {
        var kept = new List<Candidate>();
        // Larger dots are considered first, so they win over smaller candidates nearby. For
        // example, with a kept outer radius of 5, a candidate 18 pixels away is dropped because 18
        // < 20.
        foreach (var candidate in candidates.OrderByDescending(c => c.OuterRadius))
        {
            if (kept.All(k => Distance(k.Center, candidate.Center) > 4 * k.OuterRadius))
                kept.Add(candidate);
        }

        if (kept.Count > 0)
        {
            // Because kept is sorted largest first, this takes the median of at most the nine
            // largest outer radii. A median of 10 keeps radii from 6.5 to 15.
            var ranked = kept.Select(c => c.OuterRadius).Take(9).OrderBy(r => r).ToList();
            var median = ranked[ranked.Count / 2];
            kept = kept.Where(c => c.OuterRadius >= median * 0.65 && c.OuterRadius <= median * 1.5).ToList();
        }

        if (kept.Count >= 9)
        {
            // Only the 14 best-scored candidates enter the exhaustive search, which bounds its
            // cost.
            var grid = BestGrid(kept.OrderByDescending(c => c.Score).Take(MaxGridCandidates).ToList());
            if (grid is not null)
                return grid;
        }

        // The fallback returns at most 8 points, so Detect sees a count of 9 only when BestGrid
        // found a grid.
        return kept.Where(c => c.HoleRadius >= MinConfidentHoleRadius).OrderByDescending(c => c.Score).Take(8).Select(c => c.Center).ToList();
    }

    /// <summary>
    /// Enumerates every 9-element combination in increasing index order. The shared points buffer
    /// is reused across combinations, so it is copied into a new list whenever a better cost is
    /// found.
    /// </summary>
    private static IReadOnlyList<Point>? BestGrid(IReadOnlyList<Candidate> candidates)
    {
        var subset = new int[9];
        var points = new Point[9];
        IReadOnlyList<Point>? best = null;
        var bestCost = double.MaxValue;

        void Walk(int start, int depth)
        {
            if (depth == subset.Length)
            {
                for (var i = 0; i < subset.Length; i++)
                    points[i] = candidates[subset[i]].Center;
                // Subsets that can't form a 3x3 grid are filtered out here.
                if (CalibrationGrid.AssignCells(points, out var grid) is null)
                    return;

                var sizes = subset.Select(i => candidates[i].OuterRadius).ToList();
                var mean = sizes.Average();
                // Standard deviation divided by the mean. Nine equal radii give 0, and mixed sizes
                // add to the cost.
                var sizeSpread = Math.Sqrt(sizes.Average(r => (r - mean) * (r - mean))) / mean;

                // The non-null value from AssignCells is summed with the relative size spread, and
                // the lowest total wins.
                var distortion = grid + sizeSpread;
                if (distortion < bestCost)
                {
                    bestCost = distortion;
                    best = points.ToList();
                }
                return;
            }

            // Stops early enough to leave room for the remaining slots. With 14 candidates at
            // depth 0, i runs from 0 to 5.
            for (var i = start; i <= candidates.Count - (subset.Length - depth); i++)
            {
                subset[depth] = i;
                Walk(i + 1, depth + 1);
            }
        }

        Walk(0, 0);
        return best;
    }

    // One flood fill per connected region outside the ink. A dot's hole is such a
    // region enclosed by its ring, so regions that touch the image border are skipped.
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    internal static IReadOnlyList<Candidate> FindCandidates(byte[] gray, int width, int height, bool inverted, double threshold, bool smooth)
    {
        var ink = Binarize(gray, width, height, inverted, threshold, smooth);
        var found = new List<Candidate>();
        // The hole area is capped at 1/400 of the image, with a minimum of 16. A 640x480 image
        // allows up to 768 pixels.
        var maxArea = Math.Max(16, width * height / 400);
        // Shared across all fills, so each non-ink pixel belongs to exactly one region and is
        // processed once.
        var visited = new bool[width * height];
        // An explicit stack avoids the recursion depth a large region would need.
        var stack = new Stack<int>();

        void Visit(int index)
        {
            if (!visited[index] && !ink[index])
            {
                // Marking pixels when they are pushed rather than popped keeps any pixel from
                // entering the stack twice.
                visited[index] = true;
                stack.Push(index);
            }
        }

        for (var start = 0; start < visited.Length; start++)
        {
            if (visited[start] || ink[start]) continue;

            long area = 0, sumX = 0, sumY = 0;
            var minX = int.MaxValue; var minY = int.MaxValue;
            var maxX = -1; var maxY = -1;
            var touchesBorder = false;

            visited[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var index = stack.Pop();
                var x = index % width;
                var y = index / width;
                area++;
                sumX += x;
                sumY += y;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                // A region reaching the edge cannot be enclosed by a ring.
                if (x == 0 || y == 0 || x == width - 1 || y == height - 1) touchesBorder = true;

                if (x > 0) Visit(index - 1);
                if (x < width - 1) Visit(index + 1);
                if (y > 0) Visit(index - width);
                if (y < height - 1) Visit(index + width);
            }

            // Too small, too large to be a dot, or too elongated.
            if (touchesBorder || area < 2 || area > maxArea)
                continue;
            var width_ = maxX - minX + 1;
            var height_ = maxY - minY + 1;
            var proportion = (double)width_ / height_;
            // Tiny regions are exempt from the shape check, since a few pixels can't give a
            // meaningful aspect ratio.
            if (area >= 6 && proportion is < 0.65 or > 1.55)
                continue;

            // The hole fills its bounding box roughly like a solid circle.
            if (area >= 40)
            {
                // A solid circle fills π/4 ≈ 0.785 of its bounding box, which falls inside the
                // accepted 0.5 to 0.95 range.
                var fill = (double)area / (width_ * height_);
                if (fill is < 0.5 or > 0.95)
                    continue;
            }

            // Adding 0.5 moves the center from the pixel's corner to its middle.
            var centerX = (double)sumX / area + 0.5;
            var centerY = (double)sumY / area + 0.5;
            // Radius of the circle with the same area. An area of 314 gives 10.
            var holeRadius = Math.Sqrt(area / Math.PI);
            if (MeasureRing(ink, width, height, new Point(centerX, centerY), holeRadius) is { } candidate)
                found.Add(candidate);
        }

        return found;
    }

    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    private static Candidate? MeasureRing(bool[] ink, int width, int height, Point center, double holeRadius)
    {
        var distances = new List<double>(RayCount);
        // Distance within which each ray must reach ink. A hole radius of 10 allows 20 pixels.
        var searchLimit = holeRadius * 1.8 + 2;

        for (var i = 0; i < RayCount; i++)
        {
            var angle = 2 * Math.PI * i / RayCount;
            var dx = Math.Cos(angle);
            var dy = Math.Sin(angle);

            bool Dark(double t)
            {
                // Floor maps a sub-pixel position to the pixel that contains it.
                var x = (int)Math.Floor(center.X + dx * t);
                var y = (int)Math.Floor(center.Y + dy * t);
                return x >= 0 && y >= 0 && x < width && y < height && ink[y * width + x];
            }

            // Scan outwards from the center until hitting the ring itself.
            var start = -1d;
            // Half-pixel steps keep diagonal rays from skipping thin ring pixels.
            for (var t = 0d; t <= searchLimit; t += 0.5)
            {
                if (Dark(t)) { start = t; break; }
            }
            // One ray that finds no ink rejects the whole candidate, since the hole isn't enclosed
            // in that direction.
            if (start < 0)
                return null;

            // A ray that is still on ink at searchEnd records no width, which lowers the
            // closed-ray count below.
            var searchEnd = start + holeRadius * 4 + 3;
            for (var t = start; t <= searchEnd; t += 0.5)
            {
                if (!Dark(t))
                {
                    distances.Add(t - start);
                    break;
                }
            }
        }

        // A real ring is closed for a clear majority of rays.
        if (distances.Count < RayCount * 0.65)
            return null;

        var ordered = distances.OrderBy(t => t).ToList();
        var median = ordered[ordered.Count / 2];

        // Rejects rings thinner than 1 pixel or than half the hole radius, and rings much thicker
        // than the hole.
        if (median < 1 || median < holeRadius * 0.5 || median > holeRadius * 6 + 1)
            return null;

        // Widths within 40% of the median, and never within less than 1.5 pixels, count as
        // consistent.
        var tolerance = Math.Max(1.5, median * 0.4);
        var consistent = distances.Count(t => Math.Abs(t - median) <= tolerance);
        if (consistent < distances.Count * 0.75)
            return null;

        // Fraction of rays closed times fraction consistent, which simplifies to consistent / 32.
        var score = distances.Count / (double)RayCount * consistent / distances.Count;
        return new Candidate(center, holeRadius, median, score);
    }

    // Marks pixels that are darker (or brighter, when inverted) than the mean of
    // the box around them by both the relative threshold and a minimum contrast.
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    private static bool[] Binarize(byte[] gray, int width, int height, bool inverted, double threshold, bool smooth)
    {
        // Summed area table lets any box be averaged in constant time.
        var integral = new long[(width + 1) * (height + 1)];
        int Value(int index) => inverted ? 255 - gray[index] : gray[index];

        for (var y = 0; y < height; y++)
        {
            long rowSum = 0;
            for (var x = 0; x < width; x++)
            {
                rowSum += Value(y * width + x);
                // Each entry is the running sum of its row plus the entry directly above it.
                integral[(y + 1) * (width + 1) + x + 1] = integral[y * (width + 1) + x + 1] + rowSum;
            }
        }

        // Sum over the inclusive rectangle from (x0, y0) to (x1, y1), using four table lookups.
        long BoxSum(int x0, int y0, int x1, int y1) =>
            integral[(y1 + 1) * (width + 1) + x1 + 1] - integral[y0 * (width + 1) + x1 + 1]
            - integral[(y1 + 1) * (width + 1) + x0] + integral[y0 * (width + 1) + x0];

        // Half-size of the averaging window. For 640x480 it is 24, so windows are up to 49x49 and
        // clipped at the borders.
        var box = Math.Max(8, Math.Min(width, height) / 20);

        var result = new bool[width * height];
        for (var y = 0; y < height; y++)
        {
            var y0 = Math.Max(0, y - box);
            var y1 = Math.Min(height - 1, y + box);
            for (var x = 0; x < width; x++)
            {
                var x0 = Math.Max(0, x - box);
                var x1 = Math.Min(width - 1, x + box);
                var count = (x1 - x0 + 1) * (y1 - y0 + 1);
                // Holds the box sum, not an average, so the test below compares value times count
                // with it and avoids a division.
                var mean = BoxSum(x0, y0, x1, y1);
                var value = (double)(Value(y * width + x));
                if (smooth)
                {
                    // Average over a 3x3 window to suppress single-pixel noise.
                    var x0s = Math.Max(0, x - 1);
                    var y0s = Math.Max(0, y - 1);
                    var x1s = Math.Min(width - 1, x + 1);
                    var y1s = Math.Min(height - 1, y + 1);
                    value = (double)BoxSum(x0s, y0s, x1s, y1s) / ((x1s - x0s + 1) * (y1s - y0s + 1));
                }
                // This amounts to value < average × (1 − threshold) and average − value >
                // MinContrast. With an average of 200 and a threshold of 0.25, a value of 140 is
                // ink and 160 is not.
                result[y * width + x] = value * count < mean * (1 - threshold) && mean - value * count > MinContrast * count;
            }
        }
        return result;
    }

    /// <summary>
    /// Euclidean distance, used by the overlap test in SelectPoints.
    /// </summary>
    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
