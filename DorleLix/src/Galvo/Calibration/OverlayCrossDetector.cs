using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration
{
    /// <summary>
    /// Find card crosses INSIDE FIELD OVERLAYS. Within a disc around each ring prediction the pixels are split at
    /// their median; the background level is sampled on a circle near the ring radius and decides on which side of
    /// the median the cross lies. Sub-pixel: centroid of the brightness excess over that median.
    /// </summary>
    public static class OverlayCrossDetector
    {
        /// <summary>Search radius around the ring prediction, as a fraction of ring radius.</summary>
        public const double SearchFraction = 0.75;

        /// <summary>Distance under which a measured square is trusted as galvo-index anchor.</summary>
        public const double ReliableMm = 0.4;

        public static (double X, double Y)?[,] Measure(byte[] gray, int width, int height, ScanDetection detection, CalibrationPattern pattern)
        {
            // Offsets are in mm. A cell stays null when it has no ring, no cross is found, or the
            // steps are degenerate.
            var result = new (double X, double Y)?[pattern.Rows, pattern.Columns];
            double searchPx = SearchFraction * detection.RingRadiusPx;
            for (int r = 0; r < pattern.Rows; r++)
            {
                for (int c = 0; c < pattern.Columns; c++)
                {
                    if (detection.Pixels[r, c] is not { } ring)
                    {
                        continue;
                    }
                    var center = CrossCenter(gray, width, height, ring, searchPx, detection.RingRadiusPx);
                    if (center == null)
                    {
                        continue;
                    }
                    // local grid steps: col and row pitch at this grid position, taken from the predicted
                    // neighbours, so the pixel offset is expressed in grid units before converting to mm.
                    var (stepCol, stepRow) = GridSteps(detection, pattern, r, c);
                    double deltaX = center.Value.X - ring.X, deltaY = center.Value.Y - ring.Y;
                    double determinant = stepCol.X * stepRow.Y - stepCol.Y * stepRow.X;
                    if (Math.Abs(determinant) < 1e-9)
                    {
                        continue;
                    }
                    // Cramer's rule solves delta = u·stepCol + v·stepRow, giving u and v in grid
                    // units. For steps (50,0) and (0,50) and delta (5,-10), u = 0.1 and v = -0.2.
                    double u = (deltaX * stepRow.Y - deltaY * stepRow.X) / determinant;
                    double v = (stepCol.X * deltaY - stepCol.Y * deltaX) / determinant;
                    // v is negated, so a shift toward lower row index gives positive Y. With pitch
                    // 2 mm the example above yields (0.2, 0.4).
                    result[r, c] = (u * pattern.PitchMm, -v * pattern.PitchMm);
                }
            }
            return result;
        }

        private static ((double X, double Y) Col, (double X, double Y) Row) GridSteps(ScanDetection detection, CalibrationPattern pattern, int r, int c)
        {
            var p = detection.Predicted;
            // Uses forward differences. The last column and row reuse the previous cell's step, so
            // the pattern needs at least two columns and two rows.
            int col = Math.Min(c, pattern.Columns - 2), row = Math.Min(r, pattern.Rows - 2);
            var stepCol = (X: p[row, col + 1].X - p[row, col].X, Y: p[row, col + 1].Y - p[row, col].Y);
            var stepRow = (X: p[row + 1, col].X - p[row, col].X, Y: p[row + 1, col].Y - p[row, col].Y);
            return (stepCol, stepRow);
        }

        private static (double X, double Y)? CrossCenter(byte[] gray, int width, int height, (double X, double Y) ring, double searchPx, double ringRadiusPx)
        {
            // Coordinates are clamped, so background samples beyond the image read edge pixels.
            double Level(double x, double y) => gray[Math.Clamp((int)Math.Floor(y), 0, height - 1) * width + Math.Clamp((int)Math.Floor(x), 0, width - 1)];
            var bgSamples = Enumerable.Range(0, 48).Select(k =>
            {
                double angle = 2 * Math.PI * k / 48;
                // The background circle at 0.92 of the ring radius lies outside the 0.75 search
                // disc.
                return Level(ring.X + 0.92 * ringRadiusPx * Math.Cos(angle), ring.Y + 0.92 * ringRadiusPx * Math.Sin(angle));
            }).OrderBy(v => v).ToList();
            var pixels = new List<(int X, int Y, double Total)>();
            for (int y = (int)Math.Floor(ring.Y - searchPx); y <= (int)Math.Ceiling(ring.Y + searchPx); y++)
            {
                for (int x = (int)Math.Floor(ring.X - searchPx); x <= (int)Math.Ceiling(ring.X + searchPx); x++)
                {
                    if (x < 0 || y < 0 || x >= width || y >= height)
                    {
                        continue;
                    }
                    // The disc test uses pixel centres.
                    double dx = x + 0.5 - ring.X, dy = y + 0.5 - ring.Y;
                    if (dx * dx + dy * dy > searchPx * searchPx)
                    {
                        continue;
                    }
                    pixels.Add((x, y, gray[y * width + x]));
                }
            }
            // Too few pixels occurs near the image edge or with a tiny search radius.
            if (pixels.Count < 10)
            {
                return null;
            }

            double classThreshold = pixels.Select(p => p.Total).OrderBy(v => v).ElementAt(pixels.Count / 2);
            double bg = bgSamples[bgSamples.Count / 2];
            // The cross lies on the same side of the pixel median as the level sampled at 0.92 R.
            double polarity = bg >= classThreshold ? 1 : -1;
            double spread = Math.Abs(bg - classThreshold);
            // Spread is in grey levels (0–255).
            if (spread < 20)
            {
                return null; // class median near background: no cross
            }
            double sumWeight = 0, sumX = 0, sumY = 0;
            foreach (var (x, y, total) in pixels)
            {
                // Only pixels more than 0.3·spread past the median contribute, weighted by their
                // excess. With spread 60 that is 18 levels.
                double excess = polarity * (total - classThreshold) - 0.3 * spread;
                if (excess <= 0)
                {
                    continue;
                }
                sumWeight += excess;
                sumX += excess * (x + 0.5);
                sumY += excess * (y + 0.5);
            }
            // The required total weight grows with the search radius. Spread 40 with searchPx 15
            // needs 90.
            if (sumWeight < 0.15 * spread * searchPx)
            {
                return null;
            }
            return (sumX / sumWeight, sumY / sumWeight);
        }
    }
}
