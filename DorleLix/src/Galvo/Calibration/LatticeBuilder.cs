/*
 * Turns an unordered set of detected spot centres into a rows×cols grid of positions, with null
 * where no spot was placed. EstimateBasis first derives a column step and a row step from the
 * dominant directions of short nearest-neighbour vectors. Build then picks a seed near the
 * centroid and walks outwards breadth-first, predicting each neighbour from the current point and
 * its own local steps and claiming the nearest unplaced point within tolerance. The walked cells
 * are finally cropped to the rows×cols window holding the most of them, and the size of the whole
 * walked lattice is reported through extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration
{
    /// <summary>
    /// Organises point patches into a lattice by NEIGHBOR WALKING: starting from a seed near the centroid, each
    /// neighbour is predicted as the current point ± its local axis step, and the local steps are updated from the
    /// found neighbours. The column step points right (positive x) and the row step points down (positive y).
    /// </summary>
    internal static class LatticeBuilder
    {
        /// <summary>
        /// Multiplied by the shorter of the two estimated steps; with steps of 10 and 12 pixels a
        /// prediction accepts points up to 3.3 away.
        /// </summary>
        private const double Tolerance = 0.33; // of the typical neighbour distance

        public static (double X, double Y)?[,]? Build(IReadOnlyList<(double X, double Y)> points, int rows, int cols, out (int Rows, int Columns) extent)
        {
            // extent stays (0, 0) on every null return, so callers can tell that no lattice was
            // walked.
            extent = (0, 0);
            if (points.Count < 4)
            {
                return null;
            }
            var basis = EstimateBasis(points);
            if (basis == null)
            {
                return null;
            }
            var (colStep, rowStep) = basis.Value;
            double tol = Tolerance * Math.Min(Length(colStep), Length(rowStep));

            var cellOf = new Dictionary<int, (int Row, int Col)>();
            var placed = new Dictionary<(int Row, int Col), int>();
            var queue = new Queue<(int Index, (double X, double Y) Col, (double X, double Y) Row)>();
            var centroid = (points.Average(p => p.X), points.Average(p => p.Y));
            // Tries at most the 20 points closest to the centroid, nearest first; the first with
            // at least three of its four predicted neighbours present becomes cell (0, 0), so a
            // lone stray near the centre is not taken as seed. cellOf is still empty here, so no
            // point is excluded from the neighbour search.
            foreach (int seed in Enumerable.Range(0, points.Count).OrderBy(i => GridModel.Distance(points[i], centroid)).Take(20))
            {
                int hits = new[]
                {
                    Add(points[seed], colStep),
                    Sub(points[seed], colStep),
                    Add(points[seed], rowStep),
                    Sub(points[seed], rowStep),
                }.Count(p => Nearest(points, p, tol, cellOf) >= 0);
                if (hits >= 3)
                {
                    cellOf[seed] = (0, 0);
                    placed[(0, 0)] = seed;
                    queue.Enqueue((seed, colStep, rowStep));
                    break;
                }
            }
            // No candidate had three neighbours, so the walk cannot start.
            if (queue.Count == 0)
            {
                return null;
            }
            while (queue.Count > 0)
            {
                var (index, col, row) = queue.Dequeue();
                var point = points[index];
                var cell = cellOf[index];
                // A cell may be reachable from several sides; the first point to claim it keeps
                // it, and Nearest skips points already placed, so no point fills two cells.
                foreach (var (dr, dc) in new[] { (0, 1), (0, -1), (1, 0), (-1, 0) })
                {
                    var target = (cell.Row + dr, cell.Col + dc);
                    if (placed.ContainsKey(target))
                    {
                        continue;
                    }
                    // Each queue entry carries its own steps, so predictions follow gradual
                    // distortion across the card rather than one global basis.
                    var axis = dc != 0 ? Scale(col, dc) : Scale(row, dr);
                    int found = Nearest(points, Add(point, axis), tol, cellOf);
                    if (found < 0)
                    {
                        continue;
                    }
                    cellOf[found] = target;
                    placed[target] = found;
                    var local = Sub(points[found], point);
                    // The measured offset becomes the new step along the walked axis, multiplied
                    // by the direction so it still points right or down; walking left (dc = -1) to
                    // an offset of (-10, 1) stores (10, -1). The other axis keeps the parent's
                    // step.
                    queue.Enqueue((found, dc != 0 ? Scale(local, dc) : col, dr != 0 ? Scale(local, dr) : row));
                }
            }
            int minRow = placed.Keys.Min(k => k.Row), minCol = placed.Keys.Min(k => k.Col);
            int maxRow = placed.Keys.Max(k => k.Row), maxCol = placed.Keys.Max(k => k.Col);
            // Cell indices are relative to the seed and can be negative; extent is the bounding
            // box of all placed cells.
            extent = (maxRow - minRow + 1, maxCol - minCol + 1);

            // Slide a rows×cols window to the position holding the most marked squares.
            int bestRow = minRow, bestColumn = minCol, bestCount = -1;
            // When the walked lattice is smaller than the window along an axis, the Math.Max bound
            // leaves only the start position. Because only a strictly larger count replaces the
            // best, ties keep the lowest row, then the lowest column.
            for (int r0 = minRow; r0 <= Math.Max(minRow, maxRow - rows + 1); r0++)
            {
                for (int c0 = minCol; c0 <= Math.Max(minCol, maxCol - cols + 1); c0++)
                {
                    int count = placed.Keys.Count(k => k.Row >= r0 && k.Row < r0 + rows && k.Col >= c0 && k.Col < c0 + cols);
                    if (count > bestCount)
                    {
                        (bestCount, bestRow, bestColumn) = (count, r0, c0);
                    }
                }
            }
            // Placed cells outside the chosen window are dropped, and window cells with no placed
            // point stay null.
            var model = new (double X, double Y)?[rows, cols];
            foreach (var (key, index) in placed)
            {
                int r = key.Row - bestRow, c = key.Col - bestColumn;
                if (r >= 0 && r < rows && c >= 0 && c < cols)
                {
                    model[r, c] = points[index];
                }
            }
            return model;
        }

        /// <summary>
        /// Step seed: the most populated direction class, refined to the class's actual mean vector (never a
        /// member, which could be a non-adjacent span). Final horizontal/vertical choice is by polarity —
        /// horizontal is the vector with the larger |cos| (less |sin|).
        /// </summary>
        private static ((double X, double Y) Col, (double X, double Y) Row)? EstimateBasis(IReadOnlyList<(double X, double Y)> points)
        {
            var vectors = new List<(double X, double Y)>();
            var distances = new List<double>();
            foreach (var p in points)
            {
                // Tuples compare by value, so another point with identical coordinates is skipped
                // as well; a single point yields an empty list.
                var nearest = points.Where(q => q != p)
                    .Select(q => (Vector: Sub(q, p), Distance: GridModel.Distance(q, p)))
                    .OrderBy(t => t.Distance).Take(4).ToList();
                if (nearest.Count == 0)
                {
                    continue;
                }
                distances.Add(nearest[0].Distance);
                vectors.AddRange(nearest.Select(t => t.Vector));
            }
            if (distances.Count == 0)
            {
                return null;
            }
            // typical is the median nearest-neighbour distance; keeping only vectors between 0.7
            // and 1.3 times it removes diagonals (about 1.41 times the pitch on a square grid) and
            // two-step spans.
            double typical = distances.OrderBy(d => d).ElementAt(distances.Count / 2);
            vectors = vectors.Where(v => Length(v) > 0.7 * typical && Length(v) < 1.3 * typical).ToList();
            if (vectors.Count < 4)
            {
                return null;
            }
            // Angles are folded into 0 to 179 degrees, so a vector and its opposite land in the
            // same bin.
            var histogram = new int[180];
            foreach (var v in vectors)
            {
                histogram[AngleBin(v)]++;
            }
            // Each bin is scored by its 7-bin neighbourhood sum with wraparound at 180; the second
            // peak must lie more than 30 degrees from the first.
            int peak1 = Enumerable.Range(0, 180).OrderByDescending(b => Enumerable.Range(-3, 7).Sum(k => histogram[(b + k + 180) % 180])).First();
            int peak2 = Enumerable.Range(0, 180).Where(b => CircularGap(b, peak1) > 30).OrderByDescending(b => Enumerable.Range(-3, 7).Sum(k => histogram[(b + k + 180) % 180])).First();
            bool first1 = Math.Abs(Math.Cos(peak1 * Math.PI / 180)) >= Math.Abs(Math.Cos(peak2 * Math.PI / 180));
            var step1 = MeanVector(first1 ? peak1 : peak2, true);
            var step2 = MeanVector(first1 ? peak2 : peak1, false);
            return (step1, step2);

            (double X, double Y) MeanVector(int peak, bool horizontal)
            {
                double sumX = 0, sumY = 0;
                int count = 0;
                foreach (var v in vectors.Where(v => CircularGap(AngleBin(v), peak) <= 8))
                {
                    // Class members are flipped so horizontal steps have X >= 0 and vertical steps
                    // Y >= 0 before averaging; otherwise opposite vectors would cancel out.
                    var oriented = horizontal
                        ? (v.X < 0 ? Scale(v, -1) : v)
                        : (v.Y < 0 ? Scale(v, -1) : v);
                    sumX += oriented.X;
                    sumY += oriented.Y;
                    count++;
                }
                return (sumX / count, sumY / count);
            }
        }

        private static int Nearest(IReadOnlyList<(double X, double Y)> points, (double X, double Y) target, double tol, Dictionary<int, (int Row, int Col)> taken)
        {
            int best = -1;
            // Starting the best distance at tol admits only points within tol; at equal distances
            // the later index wins because the test uses <=.
            double bestDistance = tol;
            for (int i = 0; i < points.Count; i++)
            {
                double distance = GridModel.Distance(points[i], target);
                if (distance <= bestDistance && !taken.ContainsKey(i))
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Example: (0, -1) gives -90 degrees; -90 % 180 is -90 in C#, adding 180 gives 90, the
        /// same bin as (0, 1).
        /// </summary>
        private static int AngleBin((double X, double Y) v) => ((int)Math.Round(Math.Atan2(v.Y, v.X) * 180 / Math.PI) % 180 + 180) % 180;

        private static int CircularGap(int a, int b)
        {
            // Example: bins 5 and 175 give d = 170 and a gap of 10.
            int d = Math.Abs(a - b) % 180;
            return Math.Min(d, 180 - d);
        }

        private static (double X, double Y) Add((double X, double Y) a, (double X, double Y) b) => (a.X + b.X, a.Y + b.Y);

        private static (double X, double Y) Sub((double X, double Y) a, (double X, double Y) b) => (a.X - b.X, a.Y - b.Y);

        private static (double X, double Y) Scale((double X, double Y) a, double k) => (a.X * k, a.Y * k);

        private static double Length((double X, double Y) a) => Math.Sqrt(a.X * a.X + a.Y * a.Y);
    }
}
