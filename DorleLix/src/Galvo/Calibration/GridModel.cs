using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration
{
    /// <summary>
    /// Mapping from overlay-grid index (col, row) to localized galvo-pattern square centre (mm).
    ///
    /// With enough pairs, spread over at least four distinct columns and four distinct rows, an order-3
    /// polynomial in each axis is fitted. A robust refit then drops strays. Otherwise a least-squares
    /// homography is fitted, so a card that detects only a few squares still yields a map everywhere.
    /// </summary>
    internal sealed class GridModel
    {
        /// <summary>
        /// Exactly one representation is set: the homography, or both polynomial arrays. Predict
        /// relies on this.
        /// </summary>
        private readonly double[]? _homography; // direct homography fit; null when the polynomial is used
        private readonly double[]? _polyX;
        private readonly double[]? _polyY;
        /// <summary>
        /// Column and row index spans (count minus one) that map indices onto [-1, 1]. They are at
        /// least 1, so a single column or row does not divide by zero.
        /// </summary>
        private readonly double _scaleCol, _scaleRow;

        private GridModel(double[]? homography, double[]? polyX, double[]? polyY, double scaleCol, double scaleRow)
        {
            _homography = homography;
            _polyX = polyX;
            _polyY = polyY;
            _scaleCol = scaleCol;
            _scaleRow = scaleRow;
        }

        public bool IsPolynomial => _polyX != null;

        public static GridModel? Fit(IReadOnlyList<((double Col, double Row), (double X, double Y))> pairs, int cols, int rows)
        {
            // A homography needs at least four correspondences to fix its eight unknowns.
            if (pairs.Count < 4)
            {
                return null;
            }
            double scaleCol = Math.Max(1, cols - 1);
            double scaleRow = Math.Max(1, rows - 1);
            // A cubic in one variable needs four distinct values on that axis. With fewer, the
            // normal matrix is singular.
            bool enoughColumns = pairs.Select(p => p.Item1.Col).Distinct().Count() >= 4;
            bool enoughRows = pairs.Select(p => p.Item1.Row).Distinct().Count() >= 4;
            if (pairs.Count >= PolyMinPoints && enoughColumns && enoughRows)
            {
                // Robust pass to drop strays (isolated alien crosses), then refit.
                GridModel? model = FitPolynomial(pairs, scaleCol, scaleRow);
                if (model != null)
                {
                    var residuals = pairs.Select(p => Distance(model.Predict(p.Item1.Col, p.Item1.Row), p.Item2)).ToList();
                    // Median of the residuals, taking the upper middle for even counts.
                    double median = residuals.OrderBy(r => r).ElementAt(residuals.Count / 2);
                    // The cutoff is three medians, but never below 1.0. Median 0.2 gives 1.0,
                    // median 0.5 gives 1.5.
                    var inliers = pairs.Where((_, i) => residuals[i] <= Math.Max(3.0 * median, 1.0)).ToList();
                    // Refit only if something was dropped and enough pairs remain. A failed refit
                    // keeps the first model.
                    if (inliers.Count >= PolyMinPoints && inliers.Count < pairs.Count)
                    {
                        model = FitPolynomial(inliers, scaleCol, scaleRow) ?? model;
                    }
                    return model;
                }
            }
            // Reached when there are too few or too clustered pairs, or when the polynomial solve
            // fails.
            double[]? homography = Homography.FitLeastSquares(
                pairs.Select(p => ((p.Item1.Col, p.Item1.Row), (p.Item2.X, p.Item2.Y))).ToList());
            return homography != null ? new GridModel(homography, null, null, scaleCol, scaleRow) : null;
        }

        public (double X, double Y) Predict(double col, double row)
        {
            if (_homography != null)
            {
                return Homography.Apply(_homography, col, row);
            }
            // Same normalisation as the fit. With 11 columns, col 0 maps to -1, col 5 to 0 and col
            // 10 to 1.
            double[] t = Terms(col / _scaleCol * 2 - 1, row / _scaleRow * 2 - 1);
            double x = 0, y = 0;
            for (int k = 0; k < t.Length; k++)
            {
                x += _polyX![k] * t[k];
                y += _polyY![k] * t[k];
            }
            return (x, y);
        }

        /// <summary>Mean of the two axis-pitch lengths at (col,row) — the effective calibrated pitch locally.</summary>
        public double LocalPitch(double col, double row)
        {
            (double X, double Y) centre = Predict(col, row);
            // The steps are one index to +col and +row, so the result is in output units per grid
            // cell.
            return (Distance(centre, Predict(col + 1, row)) + Distance(centre, Predict(col, row + 1))) / 2.0;
        }

        // ---------- polynomial fit ----------

        /// <summary>Minimum number of pairs before the order-3 polynomial is used instead of the homography.</summary>
        private const int PolyMinPoints = 30;

        private static GridModel? FitPolynomial(IReadOnlyList<((double Col, double Row), (double X, double Y))> pairs, double scaleCol, double scaleRow)
        {
            // Must equal the number of monomials returned by Terms.
            const int n = 10;
            var ata = new double[n, n];
            var atx = new double[n];
            var aty = new double[n];
            foreach (((double col, double row), (double x, double y)) in pairs)
            {
                double s = col / scaleCol * 2 - 1;
                double t = row / scaleRow * 2 - 1;
                double[] term = Terms(s, t);
                for (int i = 0; i < n; i++)
                {
                    atx[i] += term[i] * x;
                    aty[i] += term[i] * y;
                    for (int j = 0; j < n; j++)
                    {
                        ata[i, j] += term[i] * term[j];
                    }
                }
            }
            // The normal matrix is cloned so that the second solve works on its own copy.
            double[]? polyX = LinearAlgebra.SolveN((double[,])ata.Clone(), atx);
            double[]? polyY = LinearAlgebra.SolveN(ata, aty);
            return polyX != null && polyY != null ? new GridModel(null, polyX, polyY, scaleCol, scaleRow) : null;
        }

        /// <summary>
        /// All monomials of total degree at most 3 in the normalised coordinates.
        /// </summary>
        private static double[] Terms(double s, double t) =>
            new double[] { 1, s, t, s * s, s * t, t * t, s * s * s, s * s * t, s * t * t, t * t * t };

        internal static double Distance((double X, double Y) a, (double X, double Y) b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }
}
