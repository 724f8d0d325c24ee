namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

internal static class RasterScanGeometry
{
    /// <summary>
    /// Direção de varredura em coordenadas de pixel: a perpendicular às linhas e a
    /// direção ao longo delas, para o ângulo dado em graus.
    /// </summary>
    public static (double perpX, double perpY, double lineX, double lineY) GetPixelSpaceDirection(float angleDeg)
    {
        // Both vectors are unit length and perpendicular. At 0° perp is (1, 0) and line is (0, 1);
        // at 90° perp is (0, -1) and line is (1, 0).
        double radians = angleDeg * Math.PI / 180.0;
        double perpX = Math.Cos(radians);
        double perpY = -Math.Sin(radians);
        double lineX = Math.Sin(radians);
        double lineY = Math.Cos(radians);
        return (perpX, perpY, lineX, lineY);
    }

    /// <summary>
    /// Faixa de índices de linha que cobre a imagem: projeção dos quatro cantos sobre a
    /// perpendicular de varredura.
    /// </summary>
    public static (int start, int end) GetScanLineRange(int width, int height, double perpX, double perpY)
    {
        // Corners are the outermost pixel centres. An empty image collapses to the origin.
        double xMax = Math.Max(width - 1, 0);
        double yMax = Math.Max(height - 1, 0);
        double t0 = 0.0;
        double t1 = xMax * perpX;
        double t2 = yMax * perpY;
        double t3 = xMax * perpX + yMax * perpY;

        // At 0° on a 100x50 image the range is 0..99. At 90° it is -49..0.
        double tMin = Math.Min(Math.Min(t0, t1), Math.Min(t2, t3));
        double tMax = Math.Max(Math.Max(t0, t1), Math.Max(t2, t3));

        // Piso e teto, para nunca cortar uma linha que pelo menos encostasse na arte.
        return ((int)Math.Floor(tMin), (int)Math.Ceiling(tMax));
    }

    /// <summary>
    /// Slab (laje) de eixo alinhado, cortando a linha virtual pelo retângulo da imagem.
    /// </summary>
    public static bool TryClipLineToRect(double originX, double originY, double dirX, double dirY, int width, int height, out double tMin, out double tMax)
    {
        tMin = double.NegativeInfinity;
        tMax = double.PositiveInfinity;
        double xMax = Math.Max(width - 1, 0);
        double yMax = Math.Max(height - 1, 0);

        // epsilon constante (1e-9).
        const double epsilon = 1e-9;

        // Each axis narrows [tMin, tMax] to where origin + t·dir stays inside that axis's range.
        if (!ClipAxis(originX, dirX, 0.0, xMax, epsilon, ref tMin, ref tMax))
            return false;
        if (!ClipAxis(originY, dirY, 0.0, yMax, epsilon, ref tMin, ref tMax))
            return false;

        return tMin <= tMax;
    }

    private static bool ClipAxis(double origin, double dir, double lo, double hi, double epsilon, ref double tMin, ref double tMax)
    {
        // A direction nearly parallel to the axis adds no limit on t. The line then stays only if
        // its origin lies within the bounds, give or take epsilon.
        if (Math.Abs(dir) < epsilon)
            return origin >= lo - epsilon && origin <= hi + epsilon;

        double t1 = (lo - origin) / dir;
        double t2 = (hi - origin) / dir;
        // For a negative direction the entry and exit swap.
        if (t1 > t2)
            (t1, t2) = (t2, t1);

        if (t1 > tMin)
            tMin = t1;
        if (t2 < tMax)
            tMax = t2;

        return true;
    }
}
