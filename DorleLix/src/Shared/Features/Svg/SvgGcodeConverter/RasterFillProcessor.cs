using SkiaSharp;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

/// <summary>
/// Implementação espelhada de rasterizador.js (modos Preto e Branco,
/// Escala de Cinza, Stucki, Papel de Jornal e Meio Tom).
/// </summary>
public static class RasterFillProcessor
{
    /// <summary>
    /// Level that means full laser power; ScalePower returns the configured power unchanged at this
    /// level.
    /// </summary>
    public const byte FullBurn = 255;

    /// <summary>Tamanho de cada célula dos preenchimentos de meio-tom (0,8 mm, como no original).</summary>
    public const float CellSizeMm = 0.8f;
    /// <summary>
    /// Bounds for CellSizePixels, so a halftone cell stays between 2 and 32 pixels whatever the
    /// file resolution.
    /// </summary>
    public const int MinCellPixels = 2;
    public const int MaxCellPixels = 32;

    /// <summary>Ângulo da trama do papel de jornal, em graus.</summary>
    public const double NewsprintAngleDeg = 45;

    /// <summary>Ponto de corte da difusão de Stucki (alinhado ao 128 do original).</summary>
    public const float StuckiPivot = 128f;

    /// <summary>Quantidade de tons na mistura da Escala de Cinza, igual ao original.</summary>
    public const int GrayscaleToneCount = 8;

    /// <summary>
    /// O threshold só entra nos modos Preto e Branco e Escala de Cinza; os dither
    /// sempre computam o nível do pixel.
    /// </summary>
    public static bool UsesThreshold(GCodeCommon.RasterMode mode) =>
        mode is GCodeCommon.RasterMode.PretoEBranco or GCodeCommon.RasterMode.EscalaDeCinza;

    /// <summary>Todos os modos, exceto Preto e Branco, pedem pixels quadrados.</summary>
    public static bool NeedsSquarePixels(GCodeCommon.RasterMode mode) => mode != GCodeCommon.RasterMode.PretoEBranco;

    /// <summary>Tamanho do pixel ao longo do eixo de varredura, em mm.</summary>
    public static float PixelPitchMm(int dpi) => 25.4f / dpi;

    /// <summary>Tamanho da célula de meio-tom, em pixels: 0,8 mm na resolução do arquivo.</summary>
    public static int CellSizePixels(float pixelPitchMm)
    {
        // The negated test also catches NaN, zero and negative pitch, which all fall back to the
        // smallest cell.
        if (!(pixelPitchMm > 0f)) return MinCellPixels;
        // At 254 dpi the pitch is 0.1 mm, so the cell is 0.8 / 0.1 = 8 pixels.
        int cell = (int)Math.Round(CellSizeMm / pixelPitchMm);
        return Math.Clamp(cell, MinCellPixels, MaxCellPixels);
    }

    /// <summary>
    /// Escala o F da G-code pela potência relativa do pixel, com mínimo de 1 para
    /// níveis parciais.
    /// </summary>
    public static int ScalePower(int fullPower, byte level)
    {
        // A full level and a non-positive power pass through unchanged.
        if (level >= FullBurn || fullPower <= 0) return fullPower;
        // Partial levels never drop below 1, even level 0. For example, power 1000 at level 128
        // gives round(501.96) = 502.
        return Math.Max(1, (int)Math.Round(fullPower * (double)level / 255.0));
    }

    /// <summary>
    /// Calcula o nível de cada pixel. O bitmap chega com 4 bytes por pixel, e
    /// transparência é branco.
    /// </summary>
    public static byte[] ComputeBurnLevels(SKBitmap bitmap, GCodeCommon.RasterMode mode, int threshold, float pixelPitchMm)
    {
        // GrayAt and the per-mode loops read four bytes per pixel, with alpha as the fourth.
        if (bitmap.BytesPerPixel != 4)
            throw new ArgumentException("Esperado bitmap de 4 bytes por pixel (BGRA/RGBA).", nameof(bitmap));

        int width = bitmap.Width;
        int height = bitmap.Height;
        // Source rows may be padded, so rows are addressed by RowBytes, while the output is packed
        // at width bytes per row.
        int stride = bitmap.Info.RowBytes;
        // One byte per pixel, where 0 means no burn.
        var levels = new byte[width * height];
        ReadOnlySpan<byte> pixels = bitmap.GetPixelSpan();
        // The clamp keeps the threshold inside the 256-entry table that Grayscale indexes.
        threshold = Math.Clamp(threshold, 0, 255);

        switch (mode)
        {
            case GCodeCommon.RasterMode.PretoEBranco:
                BlackAndWhite(pixels, stride, width, height, threshold, levels);
                break;
            case GCodeCommon.RasterMode.EscalaDeCinza:
                Grayscale(pixels, stride, width, height, threshold, levels);
                break;
            case GCodeCommon.RasterMode.Stucki:
                Stucki(pixels, stride, width, height, levels);
                break;
            case GCodeCommon.RasterMode.PapelDeJornal:
                Newsprint(pixels, stride, width, height, CellSizePixels(pixelPitchMm), levels);
                break;
            case GCodeCommon.RasterMode.MeioTom:
                Halftone(pixels, stride, width, height, CellSizePixels(pixelPitchMm), levels);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Tipo de preenchimento desconhecido.");
        }

        return levels;
    }

    /// <summary>
    /// A fully transparent pixel reads as white whatever its colour bytes hold. Otherwise the
    /// result is the plain mean of the three colour bytes, so channel order does not matter.
    /// </summary>
    private static byte GrayAt(ReadOnlySpan<byte> pixels, int index)
    {
        byte a = pixels[index + 3];
        return a == 0 ? (byte)255 : (byte)((pixels[index] + pixels[index + 1] + pixels[index + 2]) / 3);
    }

    /// <summary>Preto e branco: queima com potência total o pixel que passa no corte.</summary>
    private static void BlackAndWhite(
        ReadOnlySpan<byte> pixels, int stride, int width, int height, int threshold, byte[] levels)
    {
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                int idx = row + x * 4;
                if (GCodeCommon.IsBurnPixel(pixels[idx], pixels[idx + 1], pixels[idx + 2], pixels[idx + 3], threshold, GCodeCommon.RasterMode.PretoEBranco))
                    levels[y * width + x] = FullBurn;
            }
        }
    }

    /// <summary>
    /// O cinza do pixel, escalonado em <see cref="GrayscaleToneCount"/> tons, vira a
    /// intensidade do pixel na varredura.
    /// </summary>
    private static void Grayscale(
        ReadOnlySpan<byte> pixels, int stride, int width, int height, int threshold, byte[] levels)
    {
        var gs = new byte[256];
        // Only grays at or below the threshold get a level, so lighter pixels are never burned.
        // Gray 128 gives tone round(3.98) = 4, which becomes level round(127.5) = 128.
        for (int color = 0; color <= threshold; color++)
        {
            int tone = (int)Math.Round((255 - color) * GrayscaleToneCount / 255.0, MidpointRounding.AwayFromZero);
            gs[color] = tone == 0 ? (byte)0 : (byte)Math.Round(255.0 * tone / GrayscaleToneCount);
        }

        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
                levels[y * width + x] = gs[GrayAt(pixels, row + x * 4)];
        }
    }

    /// <summary>
    /// Difusão de erro de Stucki com três linhas de erro reaproveitadas em rodízio.
    /// </summary>
    private static void Stucki(
        ReadOnlySpan<byte> pixels, int stride, int width, int height, byte[] levels)
    {
        // Each error row is padded by two on both sides, so the kernel's two-pixel reach never
        // leaves the array. Pixel X is stored at index X + 2.
        var rows = new float[][] { new float[width + 4], new float[width + 4], new float[width + 4] };

        for (int Y = 0; Y < height; Y++)
        {
            // Row Y uses slot Y % 3, and the two rows below it use the next two slots.
            float[] cur = rows[Y % 3];
            float[] n1 = rows[(Y + 1) % 3];
            float[] n2 = rows[(Y + 2) % 3];
            int row = Y * stride;

            for (int X = 0; X < width; X++)
            {
                byte g = GrayAt(pixels, row + X * 4);
                // Pure black and pure white pixels skip quantization, so any error carried onto
                // them is dropped.
                if (g == 0) { levels[Y * width + X] = 255; continue; }
                if (g == 255) continue;

                float G0 = g + cur[X + 2];
                float G1 = G0 < StuckiPivot ? 0f : 255f;
                if (G1 == 0f) levels[Y * width + X] = 255;
                // The kernel weights sum to 42, so the spread below hands on the whole
                // quantization error.
                float err = (G0 - G1) / 42f;

                if (err == 0f) continue;
                cur[X + 2 + 1] += 8f * err;
                cur[X + 2 + 2] += 4f * err;
                n1[X + 0] += 2f * err;
                n1[X + 1] += 4f * err;
                n1[X + 2] += 8f * err;
                n1[X + 3] += 4f * err;
                n1[X + 4] += 2f * err;
                n2[X + 0] += 1f * err;
                n2[X + 1] += 2f * err;
                n2[X + 2] += 4f * err;
                n2[X + 3] += 2f * err;
                n2[X + 4] += 1f * err;
            }

            // The current row is cleared because its slot becomes the row two ahead.
            Array.Clear(cur);
        }
    }

    /// <summary>
    /// Papel de jornal: grade de pontos quadrados em ângulo. Ponto maior = mais escuro.
    /// </summary>
    private static void Newsprint(
        ReadOnlySpan<byte> pixels, int stride, int width, int height, int cell, byte[] levels)
    {
        // Limiares da célula crescem do centro para fora, então o ponto cresce
        // conforme o pixel escurece.
        var order = RadialOrder(cell, cell);
        // With cell 4 there are 16 thresholds, from 1/32 at the centre to 31/32 at the corners.
        var threshold = new float[order.Length];
        for (int rank = 0; rank < order.Length; rank++)
            threshold[order[rank]] = (float)((rank + 0.5) / order.Length);

        double angle = NewsprintAngleDeg * Math.PI / 180.0;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);

        for (int Y = 0; Y < height; Y++)
        {
            int row = Y * stride;
            for (int X = 0; X < width; X++)
            {
                byte g = GrayAt(pixels, row + X * 4);
                if (g == 255) continue;

                // This rotates the pixel centre by the screen angle and wraps it into the cell.
                // Mod keeps negative rotated coordinates inside 0..cell-1.
                int px = Mod((int)Math.Floor((X + 0.5) * cos + (Y + 0.5) * sin), cell);
                int py = Mod((int)Math.Floor(-(X + 0.5) * sin + (Y + 0.5) * cos), cell);
                // A pixel burns when its darkness exceeds the threshold at its rotated position in
                // the cell.
                if (1 - g / 255.0 > threshold[py * cell + px])
                    levels[Y * width + X] = 255;
            }
        }
    }

    /// <summary>Meio tom clássico: cada bloco recebe pontos conforme a média de cinza.</summary>
    private static void Halftone(
        ReadOnlySpan<byte> pixels, int stride, int width, int height, int cell, byte[] levels)
    {
        // Blocks on the right and bottom edges can be smaller, so a radial order is cached for
        // each block size.
        var cache = new Dictionary<(int, int), int[]>();

        for (int by = 0; by < height; by += cell)
        for (int bx = 0; bx < width; bx += cell)
        {
            int cw = Math.Min(cell, width - bx);
            int ch = Math.Min(cell, height - by);
            long total = 0;
            for (int y = by; y < by + ch; y++)
            {
                int row = y * stride;
                for (int x = bx; x < bx + cw; x++)
                    total += GrayAt(pixels, row + x * 4);
            }

            // The number of burned pixels is the block's darkness times its area. A 4x4 block
            // averaging 128 gives round(7.97) = 8 pixels.
            int count = (int)Math.Round((1 - total / (double)(cw * ch * 255)) * cw * ch, MidpointRounding.AwayFromZero);
            if (count <= 0) continue;

            if (!cache.TryGetValue((cw, ch), out int[]? order))
                cache[(cw, ch)] = order = RadialOrder(cw, ch);
            for (int i = 0; i < count; i++)
            {
                int idx = order[i];
                // idx is row-major within the block, whose width is cw.
                levels[(by + idx / cw) * width + bx + idx % cw] = 255;
            }
        }
    }

    /// <summary>
    /// Posições do bloco em ordem de expansão a partir do centro (menor distância ao
    /// centro, desempate pela ordem de varredura, como na implementação de referência).
    /// </summary>
    private static int[] RadialOrder(int cw, int ch)
    {
        int n = cw * ch;
        var distance = new double[n];
        var order = new int[n];
        for (int idx = 0; idx < n; idx++)
        {
            double dx = (idx % cw) + 0.5 - cw / 2.0;
            double dy = (idx / cw) + 0.5 - ch / 2.0;
            distance[idx] = dx * dx + dy * dy;
            order[idx] = idx;
        }

        // Array.Sort is not stable, so the index tie-break keeps the fill order deterministic.
        Array.Sort(order, (a, b) =>
        {
            int cmp = distance[a].CompareTo(distance[b]);
            return cmp != 0 ? cmp : a.CompareTo(b);
        });

        return order;
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so this maps, for example, -1 mod 4 to 3.
    /// </summary>
    private static int Mod(int value, int modulus) => ((value % modulus) + modulus) % modulus;

    /// <summary>
    /// Pré-visualização do mesmo jeito do rasterizador.js: preto sobre branco (0 = branco,
    /// 255 = preto).
    /// </summary>
    public static SKBitmap ToPreviewBitmap(byte[] levels, SKImageInfo info)
    {
        var colors = new SKColor[levels.Length];
        for (int i = 0; i < levels.Length; i++)
        {
            byte l = levels[i];
            // The preview is the inverse of the level: level 128 shows as gray 127.
            colors[i] = l == 0 ? SKColors.White : new SKColor(
                (byte)(255 - l), (byte)(255 - l), (byte)(255 - l));
        }

        return new SKBitmap(info) { Pixels = colors };
    }
}
