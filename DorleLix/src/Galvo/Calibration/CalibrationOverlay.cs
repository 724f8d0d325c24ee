using System.Globalization;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Conferência por cruzes: a posição real de cada anel medido e o G-code que grava uma cruz em
/// cada uma, para ver se o .cor novo leva cada cruz ao centro do seu anel.
/// </summary>
public static class CalibrationOverlay
{
    /// <summary>
    /// Meio braço da cruz. O detector procura a cruz em 0,75 do raio do anel (1 mm no gabarito
    /// padrão): com 0,35 mm a cruz inteira cabe ali até 0,4 mm fora do centro.
    /// </summary>
    public const double CrossHalfMm = 0.35;

    /// <summary>Uma cruz em cada centro, deslocada por <paramref name="shiftMm"/>.</summary>
    public static string BuildGcode(IEnumerable<(double X, double Y)> centersMm, (double X, double Y) shiftMm,
        double powerPercent, double speedMmPerSecond, double areaMm)
    {
        var strokes = new List<IReadOnlyList<(double X, double Y)>>();
        foreach (var (cx, cy) in centersMm)
        {
            double x = cx + shiftMm.X, y = cy + shiftMm.Y;
            strokes.Add(new[] { (x - CrossHalfMm, y), (x + CrossHalfMm, y) });
            strokes.Add(new[] { (x, y - CrossHalfMm), (x, y + CrossHalfMm) });
        }
        var inv = CultureInfo.InvariantCulture;
        var comment = $"Conferencia da calibracao: {strokes.Count / 2} cruzes";
        if (shiftMm != (0, 0))
            comment += ", offset X" + shiftMm.X.ToString("0.###", inv) + " Y" + shiftMm.Y.ToString("0.###", inv);
        return DueGcodeWriter.Write(strokes, powerPercent, speedMmPerSecond, areaMm, comment);
    }

    /// <summary>
    /// Parte rígida dos erros: deslocamento médio (mm) e giro (graus, anti-horário) que melhor
    /// levam as posições comandadas às medidas.
    /// </summary>
    public static (double X, double Y, double RotationDeg) RigidPart(GridErrors errors)
    {
        var commanded = errors.Pattern.Marks().Where(m => errors.ErrorMm[m.row, m.col] is not null).Select(m => (X: m.x, Y: m.y)).ToList();
        var measured = Positions(errors, (x, y) => (x, y)).Select(p => (X: p.XMm, Y: p.YMm)).ToList();
        if (commanded.Count == 0) throw new ArgumentException("Nenhuma cruz medida.");
        double cx = commanded.Average(p => p.X), cy = commanded.Average(p => p.Y);
        double mx = measured.Average(p => p.X), my = measured.Average(p => p.Y);
        double dot = 0, cross = 0;
        for (int i = 0; i < commanded.Count; i++)
        {
            double ax = commanded[i].X - cx, ay = commanded[i].Y - cy;
            double bx = measured[i].X - mx, by = measured[i].Y - my;
            dot += ax * bx + ay * by;
            cross += ax * by - ay * bx;
        }
        return (mx - cx, my - cy, Math.Atan2(cross, dot) * 180.0 / Math.PI);
    }

    /// <summary>Os mesmos erros sem a parte rígida: só a forma.</summary>
    public static GridErrors WithoutRigidPart(GridErrors errors)
    {
        var pattern = errors.Pattern;
        var measured = new (double X, double Y)?[pattern.Rows, pattern.Columns];
        foreach (var (row, col, x, y) in pattern.Marks())
            if (errors.ErrorMm[row, col] is { } e)
                measured[row, col] = (x + e.DX, y + e.DY);
        return GridErrors.FromMeasuredPositions(pattern, measured);
    }

    /// <summary>
    /// Onde cada anel medido está, no referencial comandado: a marca do gabarito mais o erro e o
    /// deslocamento do gabarito.
    /// </summary>
    public static IReadOnlyList<(int Row, int Col, double XMm, double YMm)> CommandedPositions(
        GridErrors measured, (double X, double Y) templateShiftMm)
        => Positions(measured, (x, y) => (x + templateShiftMm.X, y + templateShiftMm.Y));

    /// <summary>Onde cada anel medido está na placa, pelo quadro que o scan mediu.</summary>
    public static IReadOnlyList<(int Row, int Col, double XMm, double YMm)> RealPositions(
        GridErrors measured, PlateFrameCorrection plate)
        => Positions(measured, plate.Land);

    private static List<(int Row, int Col, double XMm, double YMm)> Positions(
        GridErrors measured, Func<double, double, (double X, double Y)> place)
    {
        var list = new List<(int Row, int Col, double XMm, double YMm)>();
        foreach (var (row, col, x, y) in measured.Pattern.Marks())
            if (measured.ErrorMm[row, col] is { } e)
            {
                var p = place(x + e.DX, y + e.DY);
                list.Add((row, col, p.X, p.Y));
            }
        return list;
    }
}
