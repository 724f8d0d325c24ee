namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Pixel → millimeter transformation of a scan, shared by the displacement grid and the corner X markers.
/// Either an affine scale or, when enough distances were measured, a perspective (homography) mapping.
/// </summary>
public sealed class ScanScale
{
    /// <summary>
    /// Upper-triangular map [m11 m12; 0 m22] applied to (px, −py). The pixel y axis points down and
    /// the mm y axis points up. There is no translation, so pixel (0,0) maps to mm (0,0).
    /// </summary>
    private readonly double _m11;
    private readonly double _m12;
    private readonly double _m22;
    private readonly double[]? _homography;

    private ScanScale(double m11, double m12, double m22, double[]? homography = null, double residualMm = 0)
    {
        _m11 = m11;
        _m12 = m12;
        _m22 = m22;
        _homography = homography;
        MeasurementResidualMm = residualMm;
    }

    public bool IsPerspective => _homography is not null;

    /// <summary>RMS (mm) the measured distances disagree by after corner reconstruction; 0 for the affine fit.</summary>
    public double MeasurementResidualMm { get; }

    public static ScanScale FromDpi(double dpi)
    {
        if (dpi <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpi));

        // For example, 300 dpi gives 25.4 / 300 ≈ 0.08467 mm per pixel on both axes.
        var mmPerPixel = 25.4 / dpi;
        return new ScanScale(mmPerPixel, 0, mmPerPixel);
    }

    /// <summary>
    /// Fits the transfer from the corner X markers and the measured side/diagonal distances: an affine
    /// scale first, then, with all four sides and at least one diagonal measured, a perspective mapping
    /// onto the reconstructed corners.
    /// </summary>
    public static ScanScale Fit(
        (double X, double Y) topLeft,
        (double X, double Y) topRight,
        (double X, double Y) bottomRight,
        (double X, double Y) bottomLeft,
        CornerMeasurements measured)
    {
        var pairs = new List<((double X, double Y) From, (double X, double Y) To, double Mm)>();
        // Missing, zero or negative distances are ignored.
        void Add((double X, double Y) p, (double X, double Y) q, double? mm) { if (mm is > 0) pairs.Add((p, q, mm.Value)); }

        Add(topLeft, topRight, measured.TopMm);
        Add(topRight, bottomRight, measured.RightMm);
        Add(bottomLeft, bottomRight, measured.BottomMm);
        Add(topLeft, bottomLeft, measured.LeftMm);
        Add(topLeft, bottomRight, measured.DiagonalTopLeftToBottomRightMm);
        Add(topRight, bottomLeft, measured.DiagonalTopRightToBottomLeftMm);

        // The metric has three unknowns, so it needs three distances. At least one side must be
        // given, because two diagonals alone cannot separate the X scale from the Y scale.
        if (pairs.Count < 3 || (measured.TopMm is null && measured.RightMm is null && measured.BottomMm is null && measured.LeftMm is null))
            throw new ArgumentException(
                "Informe ao menos 3 medidas, incluindo pelo menos um lado: só as diagonais não separam a escala X da Y.");

        // Least squares for the metric [a, b, c]: mm² ≈ a·dx² + 2b·dx·dy + c·dy².
        var matrix = new double[3, 3];
        var rhs = new double[3];
        foreach (var (p, q, mm) in pairs)
        {
            var dx = q.X - p.X;
            // The sign flip matches the y flip in ToMm, so the metric describes the same axes.
            var dy = -(q.Y - p.Y);
            var row = new[] { dx * dx, 2 * dx * dy, dy * dy };
            for (var i = 0; i < 3; i++)
            {
                rhs[i] += row[i] * mm * mm;
                for (var j = 0; j < 3; j++)
                    matrix[i, j] += row[i] * row[j];
            }
        }

        // Solve3 returns null for a singular system, for instance when the corners are collinear.
        var moments = LinearAlgebra.Solve3(matrix, rhs) ?? throw new ArgumentException(
            "Medidas insuficientes ou cantos alinhados: não dá para calcular a escala do scan.");

        var a = moments[0];
        var b = moments[1];
        var c = moments[2];
        // The metric must be positive definite before it can be factored; otherwise the distances
        // contradict each other.
        var det = a * c - b * b;
        if (a <= 0 || det <= 0)
            throw new ArgumentException("As medidas informadas são incoerentes entre si (confira os valores e os cantos).");

        // Cholesky factor: a = m11², b = m11·m12, c = m12² + m22². For example, a = 0.01, b = 0, c
        // = 0.0064 gives m11 = 0.1, m12 = 0, m22 = 0.08.
        var m11 = Math.Sqrt(a);
        var affine = new ScanScale(m11, b / m11, Math.Sqrt(det / a));

        var allSidesMeasured = measured.TopMm is > 0
            && measured.RightMm is > 0
            && measured.BottomMm is > 0
            && measured.LeftMm is > 0;
        var diagonalsMeasured = measured.DiagonalTopLeftToBottomRightMm is > 0
            || measured.DiagonalTopRightToBottomLeftMm is > 0;

        // Eight corner coordinates, less the rigid freedom, need every side plus a diagonal to fix
        // the quadrilateral's shape.
        if (!allSidesMeasured || !diagonalsMeasured)
            return affine; // not enough constraints to reconstruct the warped grid as a whole

        // With all four sides and a diagonal measured, reconstruct the four real corners in mm, starting
        // from the affine estimate, then map the pixel corners onto them with a homography.
        var initialCorners = new[] { topLeft, topRight, bottomRight, bottomLeft };
        // The starting guess keeps the affine origin, rotation and scale. The distances alone
        // leave these free, so the result stays close to them.
        var reconstructed = initialCorners.Select(p => affine.ToMm(p.X, p.Y)).ToArray();
        var constraints = new List<(int I, int J, double Mm)>();
        void AddConstraint(int i, int j, double? mm) { if (mm is > 0) constraints.Add((i, j, mm.Value)); }
        AddConstraint(0, 1, measured.TopMm);
        AddConstraint(1, 2, measured.RightMm);
        AddConstraint(3, 2, measured.BottomMm);
        AddConstraint(0, 3, measured.LeftMm);
        AddConstraint(0, 2, measured.DiagonalTopLeftToBottomRightMm);
        AddConstraint(1, 3, measured.DiagonalTopRightToBottomLeftMm);

        // Adjusts reconstructed in place; the homography below maps onto the adjusted corners.
        var reconstructedResidual = ReconstructCorners(reconstructed, constraints);

        // When no homography can be formed, the affine fit is returned and its residual stays 0.
        var H = Homography.From4(initialCorners.Select(p => (p.X, p.Y)).ToArray(), reconstructed);
        return H is null
            ? affine
            : new ScanScale(affine._m11, affine._m12, affine._m22, H, reconstructedResidual);
    }

    /// <summary>
    /// Gauss-Newton adjustment of the 4-corner quadrilateral (8 unknowns, ordered TL,TR,BR,BL)
    /// so that every measured distance is matched as closely as possible. Returns the final RMS residual (mm).
    /// </summary>
    private static double ReconstructCorners(
        (double X, double Y)[] corners,
        List<(int I, int J, double Mm)> constraints)
    {
        // Layout is x0,y0,x1,y1,… in TL, TR, BR, BL order, matching the constraint indices.
        var x = new double[8];

        double Rms()
        {
            double sumSq = 0;
            foreach (var (i, j, mm) in constraints)
            {
                var dx = x[2 * i] - x[2 * j];
                var dy = x[2 * i + 1] - x[2 * j + 1];
                var d = Math.Sqrt(dx * dx + dy * dy) - mm;
                sumSq += d * d;
            }

            // Never divides by zero here, since this path always has at least five constraints.
            return Math.Sqrt(sumSq / constraints.Count);
        }

        for (var i = 0; i < 4; i++)
        {
            x[2 * i] = corners[i].X;
            x[2 * i + 1] = corners[i].Y;
        }

        for (var iter = 0; iter < 100; iter++)
        {
            var matrix = new double[8, 8];
            var rhs = new double[8];
            foreach (var (i, j, mm) in constraints)
            {
                var dx = x[2 * i] - x[2 * j];
                var dy = x[2 * i + 1] - x[2 * j + 1];
                // The clamp avoids dividing by zero when two corners coincide.
                var cur = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-9);
                var r = cur - mm;

                var j_ = new double[8];
                j_[2 * i] = dx / cur;
                j_[2 * i + 1] = dy / cur;
                j_[2 * j] = -dx / cur;
                j_[2 * j + 1] = -dy / cur;

                for (var k = 0; k < 8; k++)
                {
                    rhs[k] += j_[k] * r;
                    for (var l = 0; l < 8; l++)
                        matrix[k, l] += j_[k] * j_[l];
                }
            }

            // Small Tikhonov nudge keeps the 8-unknown system numerically solvable
            // (distances alone leave translation and rotation free).
            for (var k = 0; k < 8; k++)
                matrix[k, k] += 1e-6;

            var step = LinearAlgebra.SolveN(matrix, rhs);
            if (step is null)
                break;

            var stepNormSq = 0.0;
            for (var k = 0; k < 8; k++)
            {
                // Subtracting the step is the Gauss-Newton update, because rhs holds Jᵀ·r with r =
                // current − measured.
                x[k] -= step[k];
                stepNormSq += step[k] * step[k];
            }

            // Stops when the step length falls below 1e-9 mm. Otherwise it stops after 100
            // iterations, or earlier if the system cannot be solved.
            if (stepNormSq < 1e-18)
                break;
        }

        for (var i = 0; i < 4; i++)
            corners[i] = (x[2 * i], x[2 * i + 1]);

        return Rms();
    }

    public (double X, double Y) ToMm(double px, double py)
    {
        if (_homography is not null)
            return Homography.Apply(_homography, px, py);

        var yd = -py;
        return (_m11 * px + _m12 * yd, _m22 * yd);
    }

    /// <summary>Geometric mean of the two per-axis scales, for callers that still need a single scalar.</summary>
    public double MeanMmPerPixel => Math.Sqrt(Math.Abs(_m11 * _m22));
}
