using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration;

// Medicao por linhas: em vez de so ver pixel dourado, medimos a distancia
// entre duas linhas do alvo de escala ajustadas em subpixel.
public static class CaliperLineDetector
{
    /// <summary>
    /// Number of cross-sections taken along each line. At least 20 of them must give a centre for
    /// the line to count.
    /// </summary>
    private const int Samples = 40;
    private const double MinContrast = 15.0;

    public static double? MeasurePx(
        byte[] gray, int width, int height,
        ScanDetection detection, CalibrationPattern pattern, CaliperTarget target)
    {
        // Only the first two lines are used, and the result is their distance in pixels.
        var fits = target.Lines()
            .Select(l => FitLine(gray, width, height, detection, pattern, l.from, l.to))
            .ToList();
        if (fits[0] is not var (c0, u0) || fits[1] is not var (c1, u1))
        {
            return null;
        }

        // The distance is taken along the normal of the first line, so the fitted direction of the
        // second line does not enter.
        var normal = (-u0.Y, u0.X);
        return Math.Abs((c1.X - c0.X) * normal.Item1 + (c1.Y - c0.Y) * normal.Item2);
    }

    // Milimetros da plataforma para a imagem do scan: interpola bilinear as
    // posicoes previstas das marcas — so pra ONDE medir.
    internal static (double X, double Y) ToPixel(ScanDetection detection, CalibrationPattern pattern, double x, double y)
    {
        // The grid centre is the mm origin, and rows grow opposite to Y. With 11 columns and a 5
        // mm pitch, x = 7.5 gives c = 1.5 + 5 = 6.5.
        double c = x / pattern.PitchMm + (pattern.Columns - 1) / 2.0;
        double r = (pattern.Rows - 1) / 2.0 - y / pattern.PitchMm;
        // Clamping to the last cell keeps all four corner lookups in range. Points beyond the grid
        // are extrapolated from the edge cell.
        int col = Math.Clamp((int)Math.Floor(c), 0, pattern.Columns - 2);
        int row = Math.Clamp((int)Math.Floor(r), 0, pattern.Rows - 2);
        double fx = c - col;
        double fy = r - row;
        var p00 = detection.Predicted[row, col];
        var p01 = detection.Predicted[row, col + 1];
        var p10 = detection.Predicted[row + 1, col];
        var p11 = detection.Predicted[row + 1, col + 1];
        return (
            (1 - fy) * ((1 - fx) * p00.X + fx * p01.X) + fy * ((1 - fx) * p10.X + fx * p11.X),
            (1 - fy) * ((1 - fx) * p00.Y + fx * p01.Y) + fy * ((1 - fx) * p10.Y + fx * p11.Y));
    }

    // Uma linha (trecho de milimetros na plataforma): devolve seu centro em
    // pixel (subpixel) e a direcao.
    private static ((double X, double Y), (double X, double Y))? FitLine(
        byte[] gray, int width, int height, ScanDetection detection,
        CalibrationPattern pattern, (double X, double Y) aMm, (double X, double Y) bMm)
    {
        var aPx = ToPixel(detection, pattern, aMm.X, aMm.Y);
        var bPx = ToPixel(detection, pattern, bMm.X, bMm.Y);
        double len = Math.Sqrt((bPx.X - aPx.X) * (bPx.X - aPx.X) + (bPx.Y - aPx.Y) * (bPx.Y - aPx.Y));
        double lenMm = Math.Sqrt((bMm.X - aMm.X) * (bMm.X - aMm.X) + (bMm.Y - aMm.Y) * (bMm.Y - aMm.Y));
        if (len <= 0 || lenMm <= 0)
        {
            return null;
        }

        // The scale comes from this line's own projected length, so the profile reach follows the
        // local scan scale.
        double pxPerMm = len / lenMm;
        var dir = ((bPx.X - aPx.X) / len, (bPx.Y - aPx.Y) / len);
        var normal = (-dir.Item2, dir.Item1);
        // Perfil de ao menos 2 px de cada lado da linha medida, ignorando as pontas.
        double reach = Math.Max(2.0, (pattern.PitchMm / 2 - pattern.MarkRadiusMm - 0.3) * pxPerMm);

        var centers = new List<(double X, double Y)>();
        for (int i = 0; i < Samples; i++)
        {
            // t runs from 0.15 to 0.85, which skips 15% of the line at each end.
            double t = 0.15 + 0.7 * i / (Samples - 1);
            var p = (aPx.X + (bPx.X - aPx.X) * t, aPx.Y + (bPx.Y - aPx.Y) * t);
            if (ProfileCenter(gray, width, height, p, normal, reach) is { } shift)
            {
                centers.Add((p.Item1 + shift * normal.Item1, p.Item2 + shift * normal.Item2));
            }
        }

        if (centers.Count < 20)
        {
            return null;
        }

        var centroid = (centers.Average(c => c.X), centers.Average(c => c.Y));
        double sxx = 0, sxy = 0, syy = 0;
        foreach (var (x, y) in centers)
        {
            sxx += (x - centroid.Item1) * (x - centroid.Item1);
            sxy += (x - centroid.Item1) * (y - centroid.Item2);
            syy += (y - centroid.Item2) * (y - centroid.Item2);
        }

        // Direcao principal da nuvem de centros (eigenvector principal).
        double angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        // This is the principal-axis angle of the centre cloud. Its sign is arbitrary, which is
        // harmless because MeasurePx takes the absolute distance.
        return (centroid, (Math.Cos(angle), Math.Sin(angle)));
    }

    // Posicao do centro da linha na ortogonal (subpixel, por baricentro da
    // diferenca acima da mediana); null sem marca/sem contraste.
    private static double? ProfileCenter(
        byte[] gray, int width, int height, (double X, double Y) p, (double X, double Y) normal, double reach)
    {
        // The profile is sampled every 0.25 px across ±reach. For example, a reach of 2 gives 17
        // samples.
        int n = (int)(2 * reach / 0.25) + 1;
        var offsets = new double[n];
        var values = new double[n];
        for (int i = 0; i < n; i++)
        {
            double off = -reach + i * 0.25;
            double x = p.X + off * normal.Item1;
            double y = p.Y + off * normal.Item2;
            if (Sample(gray, width, height, x, y) is not { } value)
            {
                // A single sample outside the image rejects the whole profile rather than biasing
                // the centroid.
                return null;
            }

            offsets[i] = off;
            values[i] = value;
        }

        // Referencia = mediana do perfil.
        double median = values.OrderBy(v => v).ElementAt(n / 2);
        // Polarity is chosen per profile by whichever side of the median reaches further, so both
        // light and dark lines are found.
        double above = values.Max() - median;
        double below = median - values.Min();
        int sign = above >= below ? 1 : -1; // dourado: mais claro (+) ou mais escuro (-)
        double contrast = Math.Max(above, below);
        if (contrast < MinContrast)
        {
            return null;
        }

        double sum = 0, mass = 0;
        for (int i = 0; i < n; i++)
        {
            // Only values beyond 30% of the contrast count, each weighted by its excess. With
            // median 50 and contrast 100, a value of 90 adds weight 10 and a value of 75 adds
            // nothing.
            double d = sign * (values[i] - median) - 0.3 * contrast;
            if (d <= 0)
            {
                continue;
            }

            mass += d;
            sum += d * offsets[i];
        }

        return mass <= 0 ? null : sum / mass;
    }

    // Luminancia interpolada bilinear em pixel continuo (centro do pixel em
    // +0,5); null fora da imagem.
    private static double? Sample(byte[] gray, int width, int height, double x, double y)
    {
        // Pixel centres sit at +0.5, so x = 10.5 reads pixel 10 exactly.
        double fx = x - 0.5;
        double fy = y - 0.5;
        int x0 = (int)Math.Floor(fx);
        int y0 = (int)Math.Floor(fy);
        // The last row and column are rejected because the 2×2 neighbourhood needs x0+1 and y0+1.
        if (x0 < 0 || y0 < 0 || x0 + 1 >= width || y0 + 1 >= height)
        {
            return null;
        }

        double ax = fx - x0;
        double ay = fy - y0;
        double v00 = gray[y0 * width + x0], v10 = gray[y0 * width + x0 + 1];
        double v01 = gray[(y0 + 1) * width + x0], v11 = gray[(y0 + 1) * width + x0 + 1];
        return (1 - ay) * ((1 - ax) * v00 + ax * v10) + ay * ((1 - ax) * v01 + ax * v11);
    }
}
