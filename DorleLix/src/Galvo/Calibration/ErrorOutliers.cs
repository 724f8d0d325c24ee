using System;
using System.Collections.Generic;

namespace DorleLix.Modules.Galvo.Calibration;

// Marcas de erro anormal: erro absoluto grande ou destoante das vizinhas. A
// medicao dessas marcas pode estar errada (pixel dourado no fundo, falsa
// deteccao), e o erro bruto dela geraria um passo enorme na correcao.
public static class ErrorOutliers
{
    // Erro absoluto acima disto e absurdo: nenhuma correcao real do campo e
    // tao grande, entao a marca esta medida errada.
    public const double MaxAbsoluteMm = 10.0;

    // Destoa das vizinhas quando foge da mediana delas por mais que este
    // percentual do pitch.
    public const double MaxLocalFractionOfPitch = 0.20;

    /// <summary>
    /// Returns marks in row-major order. ErrorMm is the mark's total error even when it is flagged
    /// by its neighbours, and Absurd is true only for the absolute limit.
    /// </summary>
    public static IReadOnlyList<(int R, int C, double ErrorMm, string Reason, bool Absurd)> Find(GridErrors errors)
    {
        var pattern = errors.Pattern;
        int rows = pattern.Rows;
        int cols = pattern.Columns;
        double maxAbsolute = MaxAbsoluteMm;
        double maxDeviation = MaxLocalFractionOfPitch * pattern.PitchMm;
        var outliers = new List<(int, int, double, string, bool)>();

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Marks without a measurement are neither checked nor used as neighbours.
                if (errors.ErrorMm[r, c] is not var (dx, dy))
                {
                    continue;
                }

                double magnitude = Math.Sqrt(dx * dx + dy * dy);
                if (magnitude > maxAbsolute)
                {
                    outliers.Add((r, c, magnitude, $"erro de {magnitude:0.##} mm, acima de {maxAbsolute:0} mm", true));
                    // An absurd mark skips the neighbour test, so it is listed only once.
                    continue;
                }

                // Neighbours are the measured marks among the eight around this one, so a corner
                // mark has at most three.
                var xs = new List<double>();
                var ys = new List<double>();
                for (int dr = -1; dr <= 1; dr++)
                {
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int rr = r + dr;
                        int cc = c + dc;
                        if ((dr == 0 && dc == 0)
                            || rr < 0 || rr >= rows || cc < 0 || cc >= cols
                            || errors.ErrorMm[rr, cc] is not var (nx, ny))
                        {
                            continue;
                        }

                        xs.Add(nx);
                        ys.Add(ny);
                    }
                }

                // With fewer than three measured neighbours the mark is left unflagged.
                if (xs.Count < 3)
                {
                    continue;
                }

                // Each axis has its own median. With a 5 mm pitch, a mark is flagged once it sits
                // more than 1 mm from the neighbours' median vector.
                double ex = dx - Median(xs);
                double ey = dy - Median(ys);
                double deviation = Math.Sqrt(ex * ex + ey * ey);
                if (deviation > maxDeviation)
                {
                    outliers.Add((r, c, magnitude, $"destoa {deviation:0.##} mm das vizinhas", false));
                }
            }
        }

        return outliers;
    }

    private static double Median(List<double> values)
    {
        // Sorts the list it is given in place.
        values.Sort();
        int mid = values.Count / 2;
        return values.Count % 2 == 1
            ? values[mid]
            : (values[mid - 1] + values[mid]) / 2.0;
    }
}
