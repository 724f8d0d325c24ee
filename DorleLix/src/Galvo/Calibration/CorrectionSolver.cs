/*
 * Turns a grid of measured position errors into an updated correction table. Solve first fills
 * unmeasured marks from their neighbours. Then, for each of the 65x65 nodes, it takes the node's
 * position from NodeToGcode, samples the error field there, and optionally adds a plate-frame
 * drift. Inside the grid the field is read by bilinear interpolation; outside it either fades to
 * zero or is extrapolated proportionally. The millimetre error is converted to table bits, scaled
 * by the gain, rounded and added to a clone of the current table. The result carries the new file,
 * the input error statistics, the largest per-node change and the number of filled marks.
 */
using System;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// MaxDeltaBits is the largest absolute rounded change on either axis after the gain is applied;
/// FilledMissingMarks is the count returned by FillMissing.
/// </summary>
public sealed record CorrectionSolveResult(
    CorrectionFile File, double InputRmsMm, double InputMaxMm,
    int MaxDeltaBits, int FilledMissingMarks)
{
    // Maior deslocamento do quadro da placa somado à correção, já com o
    // ganho (0 sem placa).
    public double MaxPlateShiftMm { get; init; }
}

// Resolve a correção do campo a partir dos erros medidos.
public static class CorrectionSolver
{
    // Nenhuma correção de campo real estende a tabela para mais que isto.
    public const double MaxExtrapolatedMm = 10.0;

    public static CorrectionSolveResult Solve(
        CorrectionFile current,
        GalvoFieldMapping mapping,
        GridErrors errors,
        double gain = 1.0,
        double? falloffMm = null,
        OutsideGridMode outsideGrid = OutsideGridMode.Fade,
        PlateFrameCorrection? plate = null,
        GalvoFieldMapping? plateTarget = null)
    {
        // The accepted range is (0, 1.5]: zero, negatives, NaN and anything above 1.5 throw.
        if (gain is not > 0 or > 1.5)
        {
            throw new ArgumentOutOfRangeException(nameof(gain), "Ganho fora da faixa (0, 1,5].");
        }

        var pattern = errors.Pattern;
        double falloff = falloffMm ?? DefaultFalloffMm(pattern);

        // This throws when no mark was measured, so every later step can rely on a full field.
        var (field, filledMissing) = FillMissing(errors.ErrorMm);
        // Used only for the plate drift, as the point the node should land on in production.
        var productionMapping = plateTarget ?? mapping.WithoutOffsets();
        // The deltas are added to the existing values, so the correction builds on the current
        // file, and the caller's table is left unchanged.
        var table = current.Table.Clone();
        int maxDeltaAbs = 0;
        double maxPlateShiftMm = 0;

        for (int row = 0; row < CorrectionTable.NodeCount; row++)
        {
            for (int col = 0; col < CorrectionTable.NodeCount; col++)
            {
                var (x, y) = mapping.NodeToGcode(row, col);
                (double dx, double dy) sampled;
                // Every mode other than Proportional, including Fade, uses the linear fade
                // sampler.
                switch (outsideGrid)
                {
                    case OutsideGridMode.Proportional:
                        sampled = SampleProportional(field, pattern, x, y);
                        break;
                    default:
                        sampled = Sample(field, pattern, x, y, falloff);
                        break;
                }

                double productionX = sampled.dx, productionY = sampled.dy;
                if (plate is not null) // soma o desvio do quadro da placa
                {
                    var drift = PlateError(plate, (x, y), productionMapping.NodeToGcode(row, col));
                    // The largest drift is tracked before the gain is applied; the gain is applied
                    // once at the end.
                    maxPlateShiftMm = Math.Max(maxPlateShiftMm, Math.Sqrt(drift.Dx * drift.Dx + drift.Dy * drift.Dy));
                    productionX += drift.Dx;
                    productionY += drift.Dy;
                }

                // A node with zero total error keeps its value and does not count toward
                // maxDeltaAbs.
                if (productionX != 0 || productionY != 0)
                {
                    var deltaBits = mapping.ErrorToTableDelta(productionX, productionY);
                    // Math.Round rounds halves to even by default, so 2.5 bits becomes 2 and 3.5
                    // becomes 4.
                    int deltaX = (int)Math.Round(deltaBits.Dx * gain);
                    int deltaY = (int)Math.Round(deltaBits.Dy * gain);
                    // There is no range check here; an out-of-range node only fails later, in
                    // ToBytes.
                    table.Dx[row, col] += deltaX;
                    table.Dy[row, col] += deltaY;
                    maxDeltaAbs = Math.Max(maxDeltaAbs, Math.Max(Math.Abs(deltaX), Math.Abs(deltaY)));
                }
            }
        }

        return new CorrectionSolveResult(current.WithTable(table), errors.RmsMm, errors.MaxMm, maxDeltaAbs, filledMissing)
        {
            MaxPlateShiftMm = maxPlateShiftMm * gain,
        };
    }

    // Quanto o ponto assentado pela placa cai fora do ponto de produção,
    // girado para o referencial da placa.
    internal static (double Dx, double Dy) PlateError(
        PlateFrameCorrection plate, (double X, double Y) templatePoint,
        (double X, double Y) productionPoint)
    {
        var (finalX, finalY) = plate.Land(templatePoint.X, templatePoint.Y);
        double eX = finalX - productionPoint.X, eY = finalY - productionPoint.Y;
        double rad = plate.RotationRad;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        // This rotates the error by -RotationRad into the plate frame. Example: at 90°, an error
        // of (1, 0) becomes (0, -1).
        return (cos * eX + sin * eY, -sin * eX + cos * eY);
    }

    // Por padrão o fade fora da grade dura um pitch, limitado a MaxExtrapolatedMm.
    public static double DefaultFalloffMm(CalibrationPattern pattern)
        => Math.Min(pattern.PitchMm, MaxExtrapolatedMm);

    // Bilinear do campo medido no ponto do nó. Fora da grade usa a borda mais
    // próxima e atenua linearmente até zero em falloff mm.
    internal static (double Dx, double Dy) Sample(
        (double X, double Y)[,] field, CalibrationPattern pattern, double x, double y, double falloff)
    {
        double hx = pattern.SpanXMm / 2.0;
        double hy = pattern.SpanYMm / 2.0;
        double ex = Math.Clamp(x, -hx, hx);
        double ey = Math.Clamp(y, -hy, hy);
        // This is the distance from the node to the nearest point of the grid rectangle, and 0
        // inside it.
        double excess = Math.Sqrt((x - ex) * (x - ex) + (y - ey) * (y - ey));
        // Example: with falloff 5 and excess 2, weight = 0.6; at an excess of 5 or more the weight
        // is 0. A falloff of 0 gives weight 1 inside the grid and 0 outside it.
        double weight = excess <= 0 ? 1.0 : falloff <= 0 ? 0.0 : Math.Max(0, 1.0 - excess / falloff);
        if (weight == 0)
        {
            return (0, 0);
        }

        double c = (ex + hx) / pattern.PitchMm;
        // Rows count downward from the top edge (y = +hy), so a larger y gives a smaller row.
        double r = (hy - ey) / pattern.PitchMm;

        // Capping at Columns-2 keeps col+1 in range; at the last column index, fx becomes 1 and
        // the right-hand samples carry all the weight.
        int col = Math.Min((int)Math.Floor(c), pattern.Columns-2);
        int row = Math.Min((int)Math.Floor(r), pattern.Rows-2);
        double fx = c - col;
        double fy = r - row;

        var p00 = field[row, col];
        var p01 = field[row, col + 1];
        var p10 = field[row + 1, col];
        var p11 = field[row + 1, col + 1];
        double x1 = (1 - fy) * ((1 - fx) * p00.X + fx * p01.X) + fy * ((1 - fx) * p10.X + fx * p11.X);
        double y1 = (1 - fy) * ((1 - fx) * p00.Y + fx * p01.Y) + fy * ((1 - fx) * p10.Y + fx * p11.Y);
        return (x1 * weight, y1 * weight);
    }

    // Mantém a forma do campo medido fora da grade por extrapolação no mesmo sentido.
    internal static (double Dx, double Dy) SampleProportional(
        (double X, double Y)[,] field, CalibrationPattern pattern, double x, double y)
    {
        double hx = pattern.SpanXMm / 2.0;
        double hy = pattern.SpanYMm / 2.0;
        // This scales (x, y) toward the origin onto the edge of the grid rectangle. Example: hx
        // 40, hy 30, node (80, 15) gives scale = min(0.5, 2) = 0.5, so the sample is taken at (40,
        // 7.5). At the origin both terms are infinite.
        double scale = Math.Min(x == 0 ? double.PositiveInfinity : hx / Math.Abs(x), y == 0 ? double.PositiveInfinity : hy / Math.Abs(y));
        if (scale >= 1)
        {
            // Inside the grid a falloff of 0 still gives weight 1, so this is plain bilinear
            // sampling.
            return Sample(field, pattern, x, y, 0);
        }
        var sample = Sample(field, pattern, Math.Clamp(x * scale, -hx, hx), Math.Clamp(y * scale, -hy, hy), 0);
        double dx = sample.Dx;
        double dy = sample.Dy;
        // Dividing by the scale makes the error grow in proportion to the distance; in the example
        // above the edge error is doubled.
        dx /= scale;
        dy /= scale;
        
        double sampleMagnitude = Math.Sqrt(dx * dx + dy * dy);
        // The magnitude is capped at 10 mm while the direction is kept. Example: a 12 mm result is
        // multiplied by 10/12.
        if (sampleMagnitude > MaxExtrapolatedMm)
        {
            dx *= MaxExtrapolatedMm / sampleMagnitude;
            dy *= MaxExtrapolatedMm / sampleMagnitude;
        }
        return (dx, dy);
    }

    // Preenche marcas sem medida pela média dos vizinhos com medida (mantém o
    // campo cheio, desde que ao menos uma tenha sido lida).
    internal static ((double Dx, double Dy)[,] Field, int FilledCount) FillMissing((double Dx, double Dy)?[,] errors)
    {
        int rows = errors.GetLength(0);
        int cols = errors.GetLength(1);
        // The input is cloned so the caller's array is never changed.
        var work = ((double Dx, double Dy)?[,])errors.Clone();
        int filled = 0;

        bool any = false;
        foreach (var item in errors)
        {
            any |= item is not null;
        }

        // With at least one known cell in a connected 4-neighbour grid, each pass fills some
        // missing cell, so the loop ends.
        if (!any)
        {
            throw new ArgumentException("Nenhuma marca medida.");
        }

        (double Dx, double Dy)?[,] next;
        int remaining;
        do
        {
            // Each pass reads from work and writes into next, so a value filled in this pass does
            // not feed other cells until the next pass; the fill spreads one ring per pass.
            next = ((double Dx, double Dy)?[,])work.Clone();
            remaining = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (work[r, c] is not null)
                    {
                        continue;
                    }

                    double sumX = 0;
                    double sumY = 0;
                    int count = 0;
                    // Only the four edge neighbours are used; diagonal neighbours are not.
                    ReadOnlySpan<(int ΔRow, int ΔCol)> directions = [(-1, 0), (1, 0), (0, -1), (0, 1)];
                    foreach (var (u, v) in directions)
                    {
                        int rr = r + u;
                        int cc = c + v;
                        if (rr < 0 || rr >= rows || cc < 0 || cc >= cols || work[rr, cc] is not var (nx, ny))
                        {
                            continue;
                        }

                        sumX += nx;
                        sumY += ny;
                        count++;
                    }

                    if (count > 0)
                    {
                        // Example: a missing cell with known neighbours above (0.2, 0) and to the
                        // right (0.4, 0.2) gets (0.3, 0.1).
                        next[r, c] = (sumX / count, sumY / count);
                        filled++;
                    }
                    else
                    {
                        remaining++;
                    }
                }
            }

            work = next;
        }
        while (remaining > 0);

        var field = new (double, double)[rows, cols];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Every cell is non-null here because the loop exits only once a pass leaves no
                // cell unfilled.
                field[r, c] = work[r, c]!.Value;
            }
        }

        return (field, filled);
    }
}
