namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Per-point placement error of the recorded calibration grid, in millimeters (recorded minus commanded),
/// after removing the best rigid rotation and translation.
/// </summary>
public sealed class GridErrors
{
    public CalibrationPattern Pattern { get; }

    /// <summary>(row, col) error for each point recorded; null where the capture missed the mark.</summary>
    public (double DX, double DY)?[,] ErrorMm { get; }

    public GridErrors(CalibrationPattern pattern, (double DX, double DY)?[,] errorMm)
    {
        // The error matrix must be exactly Rows × Columns of the pattern.
        if (errorMm.GetLength(0) != pattern.Rows || errorMm.GetLength(1) != pattern.Columns)
            throw new ArgumentException("A matriz de erros não bate com o tamanho do gabarito.");

        Pattern = pattern;
        ErrorMm = errorMm;
    }

    /// <param name="measuredMm">Spot position per point in plate coordinates (mm), null when missed.</param>
    public static GridErrors FromMeasuredPositions(
        CalibrationPattern pattern,
        (double X, double Y)?[,] measuredMm)
    {
        var used = new List<(int Row, int Col)>();
        var metric = new List<(double X, double Y)>();
        var commanded = new List<(double X, double Y)>();

        // used, metric and commanded grow in step, so index i in aligned refers to the same mark
        // in all three lists.
        foreach (var (row, col, x, y) in pattern.Marks())
        {
            if (measuredMm[row, col] is not { } observed)
                continue;

            used.Add((row, col));
            metric.Add(observed);
            commanded.Add((x, y));
        }

        // Requires at least 3 marks, stricter than the 2 pairs RigidAlignment needs.
        if (used.Count < 3)
            throw new ArgumentException("Poucas marcas detectadas para calcular o erro.");

        // Remove rotation and offset so only the residual placement error remains.
        var aligned = RigidAlignment.Align(metric, commanded);

        var errors = new (double DX, double DY)?[pattern.Rows, pattern.Columns];
        for (var i = 0; i < used.Count; i++)
            errors[used[i].Row, used[i].Col] =
                (aligned[i].X - commanded[i].X, aligned[i].Y - commanded[i].Y);

        return new GridErrors(pattern, errors);
    }

    public IEnumerable<(double DX, double DY)> Present()
    {
        foreach (var e in ErrorMm)
            if (e is { } value)
                yield return value;
    }

    public double RmsMm
    {
        get
        {
            var all = Present().ToList();
            // RMS of the vector error length; 0 when no point is present. For example, errors
            // (0.03, 0.04) and (0, 0) give √(0.0025 / 2) ≈ 0.0354 mm.
            return all.Count == 0 ? 0 : Math.Sqrt(all.Average(e => e.DX * e.DX + e.DY * e.DY));
        }
    }

    /// <summary>
    /// Largest vector error length; 0 when no point is present.
    /// </summary>
    public double MaxMm =>
        Present().Select(e => Math.Sqrt(e.DX * e.DX + e.DY * e.DY)).DefaultIfEmpty(0).Max();
}
