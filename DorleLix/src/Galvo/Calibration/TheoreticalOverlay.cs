using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>O gabarito que cobre o papel e o "desenho em cima da foto" da Conferência de cartão.</summary>
public static class TheoreticalOverlay
{
    /// <summary>Turno em giros de 90° anti-horários.</summary>
    public static (double X, double Y) Turn((double X, double Y) p, int quarterTurns)
    {
        // The double modulo keeps negative turns in 0..3, so -1 behaves as 3 and 5 as 1.
        switch (((quarterTurns % 4) + 4) % 4)
        {
            case 0: return p;
            case 1: return (-p.Y, p.X);
            case 2: return (-p.X, -p.Y);
            default: return (p.Y, -p.X);
        }
    }

    /// <summary>
    /// Número de giros de 90° entre o gabarito e a placa, com o pino em <paramref name="pinSide"/>; com o pino em +Y não há giro.
    /// </summary>
    public static int QuarterTurnsFor(PlateAxisSide pinSide)
    {
        switch (pinSide)
        {
            case PlateAxisSide.PlusY: return 0;
            case PlateAxisSide.MinusX: return 1;
            case PlateAxisSide.MinusY: return 2;
            default: return 3;
        }
    }

    /// <summary>
    /// Alinha pelas 4 bordas da placa: os cantos da placa na foto casam com os cantos do desenho.
    /// A proporção da placa na foto é conferida e, se não bater, vem um aviso.
    /// </summary>
    public static CheckAlignment AlignByPlate(PlateAlignmentResult plate, TheoreticalDrawing drawing)
    {
        if (plate == null) return null;
        PlateEdge right = Side(PlateAxisSide.PlusX), left = Side(PlateAxisSide.MinusX), top = Side(PlateAxisSide.PlusY), bottom = Side(PlateAxisSide.MinusY);
        if (right == null || left == null || top == null || bottom == null) return null;

        var pinSide = plate.PinSide ?? PlateAxisSide.PlusY;
        int q = QuarterTurnsFor(pinSide);
        var c = Turn((drawing.WidthMm / 2, drawing.HeightMm / 2), q);
        // The turn can swap and negate the half sizes, so Abs keeps them positive. For odd q the
        // width and height trade places.
        double hx = Math.Abs(c.X), hy = Math.Abs(c.Y);

        var pattern = new List<(double, double)>();
        var pixels = new List<(double, double)>();
        // Corner order is right-top, right-bottom, left-bottom, left-top. Both lists must follow
        // the same order because From4 pairs them by index.
        foreach (var (sx, sy) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) })
        {
            var p = Intersect(sx > 0 ? right : left, sy > 0 ? top : bottom);
            if (p == null) return null;
            pattern.Add((sx * hx, sy * hy));
            pixels.Add(p.Value);
        }
        var matrix = Homography.From4(pattern.ToArray(), pixels.ToArray());
        if (matrix == null) return null;

        double pxPlus = right.DistancePx + left.DistancePx, pyPlus = top.DistancePx + bottom.DistancePx;
        double aspectPlate = pxPlus / pyPlus, aspectPattern = hx / hy;
        // The log ratio makes the 0.03 limit symmetric, about 3% either way. For example, 1.02
        // against 1.00 gives 0.0198, so no warning.
        string warning = Math.Abs(Math.Log(aspectPlate / aspectPattern)) > 0.03 ? $"a placa da foto tem proporção {aspectPlate:0.000} e a do desenho {aspectPattern:0.000}: confira se é a mesma placa" : null;
        return new CheckAlignment(matrix, CheckAlignMode.Plate, q, pinSide) { Warning = warning };

        PlateEdge Side(PlateAxisSide side) => plate.Edges.FirstOrDefault(e => e.Axis == side);
    }

    /// <summary>
    /// Ajusta o desenho aos anéis detectados na foto por mínimos quadrados.
    /// O centro dos anéis do desenho, girado para o lado do pino, desloca cada posição teórica.
    /// </summary>
    public static CheckAlignment AlignByRings(ScanDetection detection, CalibrationPattern pattern, TheoreticalDrawing drawing, PlateAxisSide pinSide)
    {
        if (detection == null) return null;

        int q = QuarterTurnsFor(pinSide);
        // The drawing's ring centroid is turned to the pin side. With no rings the offset is zero.
        var origin = drawing.RingCenters.Count > 0 ? Turn((drawing.RingCenters.Average(p => p.X), drawing.RingCenters.Average(p => p.Y)), q) : (X: 0.0, Y: 0.0);

        var reference = new List<((double, double), (double, double))>();
        foreach (var (o, p, theoreticalX, theoreticalY) in pattern.Marks())
        {
            if (detection.Pixels[o, p] is not { } g) continue;
            reference.Add(((theoreticalX + origin.X, theoreticalY + origin.Y), g));
        }
        // Fewer than 8 detected marks returns null instead of fitting.
        if (reference.Count < 8) return null;
        double[] a = Homography.FitLeastSquares(reference); if (a == null) return null;

        return new CheckAlignment(a, CheckAlignMode.Rings, q, pinSide);
    }

    /// <summary>
    /// Aonde cada linha do desenho cai na foto (pixel), com o ajuste do usuário aplicado — para desenhar o gabarito em cima da imagem.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<(double X, double Y)>> ToPixels(TheoreticalDrawing drawing, CheckAlignment alignment, CheckAdjust adjust)
    {
        return drawing.Polylines.Select(line => line.Select(p => ToPixel(alignment, adjust, p)).ToArray()).ToList();
    }

    public static (double X, double Y) ToPixel(CheckAlignment alignment, CheckAdjust adjust, (double X, double Y) platePoint)
    {
        // Order is plate to machine, then the user adjust, then to pixel. Residuals undoes these
        // steps in reverse.
        var machine = adjust.Apply(alignment.PlateToMachine(platePoint));
        var px = Homography.Apply(alignment.MachineToPx, machine.X, machine.Y);
        return (px.X, px.Y);
    }

    /// <summary>Mede ponto a ponto: para cada anel da foto, a diferença até o anel mais próximo do desenho, em coordenadas de máquina.</summary>
    public static CheckResiduals Residuals(TheoreticalDrawing drawing, CheckAlignment alignment, CheckAdjust adjust, ScanDetection detection, CalibrationPattern pattern)
    {
        var errors = new List<CheckRingError>(); int unmatched = 0;
        // The radius is under half a pitch, so each photo ring matches at most one nearby drawing
        // ring. For example, a 10 mm pitch gives 4.5 mm. Anything farther counts as unmatched.
        double radius = 0.45 * pattern.PitchMm;

        foreach (var (o, p, _, _) in pattern.Marks())
        {
            if (detection.Pixels[o, p] is not { } px) continue;
            var machine = Homography.Inverse(alignment.MachineToPx, px.X, px.Y);
            // A pixel that maps to a non-finite machine point cannot be placed, so it counts as
            // unmatched.
            if (!double.IsFinite(machine.X) || !double.IsFinite(machine.Y)) { unmatched++; continue; }
            var plate = alignment.MachineToPlate(adjust.Undo(machine));

            (double X, double Y)? nearest = null; double best = radius;
            foreach (var c in drawing.RingCenters) { double d = Math.Sqrt((c.X - plate.X) * (c.X - plate.X) + (c.Y - plate.Y) * (c.Y - plate.Y)); if (d < best) { best = d; nearest = c; } }
            if (nearest is not { } planned) { unmatched++; continue; }

            var diff = alignment.PlateToMachine((plate.X - planned.X, plate.Y - planned.Y));
            errors.Add(new CheckRingError(o, p, diff.X, diff.Y));
        }

        return new CheckResiduals(errors, unmatched);
    }

    /// <summary>
    /// Mede, pela conferência encaixada nas 4 bordas da placa, a rotação e a origem dos anéis da foto em relação à placa (em mm),
    /// o erro que sobra em cada anel e quanto a perspectiva da foto varia entre os cantos, em %.
    /// </summary>
    public static PlateCorrectionMeasurement MeasureForCorrection(CheckAlignment alignment, ScanDetection detection, CalibrationPattern pattern)
    {
        if (alignment.Mode != CheckAlignMode.Plate) throw new InvalidOperationException("A correção pela conferência precisa do desenho encaixado pelas 4 bordas da placa: é a placa que dá a escala e o centro.");

        var marks = new List<(int Row, int Column, (double X, double Y) Plate, (double X, double Y) Machine)>();
        foreach (var (o, p, t, h) in pattern.Marks())
        {
            if (detection.Pixels[o, p] is not { } px) continue;
            var machine = Homography.Inverse(alignment.MachineToPx, px.X, px.Y);
            if (!double.IsFinite(machine.X) || !double.IsFinite(machine.Y)) continue;
            marks.Add((o, p, (t, h), machine));
        }
        if (marks.Count < 3) throw new InvalidOperationException("Anéis de menos na foto para calcular a correção.");

        // This is a rigid fit with no scale. The angle comes from the dot and cross sums of the
        // centred point pairs. For example, machine points that are the plate points turned 90°
        // give sxx 0 and syx positive, so the angle is π/2.
        double gx = marks.Average(m => m.Plate.X), gy = marks.Average(m => m.Plate.Y);
        double mx = marks.Average(m => m.Machine.X), my = marks.Average(m => m.Machine.Y);
        double sxx = 0, syx = 0;
        foreach (var m in marks)
        {
            double px = m.Plate.X - gx, py = m.Plate.Y - gy;
            double qx = m.Machine.X - mx, qy = m.Machine.Y - my;
            sxx += px * qx + py * qy;
            syx += px * qy - py * qx;
        }
        double angle = Math.Atan2(syx, sxx), c = Math.Cos(angle), s = Math.Sin(angle);
        // The origin is the machine centroid minus the rotated plate centroid.
        double originX = mx - (c * gx - s * gy), originY = my - (s * gx + c * gy);

        var frame = new PlateFrameCorrection(angle, originX, originY);
        var errors = new (double, double)?[pattern.Rows, pattern.Columns];
        foreach (var m in marks)
        {
            double dx = m.Machine.X - originX, dy = m.Machine.Y - originY;
            // Each residual turns the machine offset back by the angle and subtracts the planned
            // plate position. Cells without a usable mark stay null.
            errors[m.Row, m.Column] = (c * dx + s * dy - m.Plate.X, -s * dx + c * dy - m.Plate.Y);
        }

        double[] homography = alignment.MachineToPx;
        double halfX = marks.Max(m => Math.Abs(m.Machine.X)), halfY = marks.Max(m => Math.Abs(m.Machine.Y));
        // Entries 6..8 are the homography's projective row. Their value at each corner is that
        // corner's divisor. A purely affine matrix gives equal values and 0%. Weights of 1.00 and
        // 1.02 give 2%.
        var weights = new[] { (1.0, 1.0), (1.0, -1.0), (-1.0, -1.0), (-1.0, 1.0) }
            .Select(k => homography[6] * k.Item1 * halfX + homography[7] * k.Item2 * halfY + homography[8]).ToList();
        double perspectivePercent = (weights.Max() / weights.Min() - 1) * 100;

        return new PlateCorrectionMeasurement(new GridErrors(pattern, errors), frame, marks.Count, perspectivePercent);
    }

    private static (double X, double Y)? Intersect(PlateEdge a, PlateEdge b)
    {
        double d1x = a.End.X - a.Start.X, d1y = a.End.Y - a.Start.Y, d2x = b.End.X - b.Start.X, d2y = b.End.Y - b.Start.Y;
        // Parallel or degenerate edges have no intersection, so the result is null.
        double det = d1x * d2y - d1y * d2x; if (Math.Abs(det) < 1e-9) return null;
        double t = ((b.Start.X - a.Start.X) * d2y - (b.Start.Y - a.Start.Y) * d2x) / det;
        return (a.Start.X + t * d1x, a.Start.Y + t * d1y);
    }
}
