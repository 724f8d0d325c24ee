using System.Runtime.InteropServices;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

public static class LayerImageFilters
{
    public const int DefaultDetail = 8;
    public const int MinDetail = 2;
    public const int MaxDetail = 32;
    public const int MaxAdjust = 100;

    public static IReadOnlyList<LayerImageFilter> All { get; } =
        Enum.GetValues<LayerImageFilter>();

    /// <summary>Chave de persistência do filtro.</summary>
    public static string Id(LayerImageFilter filter) => filter switch
    {
        LayerImageFilter.Original => "original",
        LayerImageFilter.Silhouette => "silhouette",
        LayerImageFilter.Outline => "outline",
        LayerImageFilter.Sketch => "sketch",
        LayerImageFilter.Ordered => "ordered",
        LayerImageFilter.Negative => "negative",
        LayerImageFilter.Poster => "poster",
        _ => "original",
    };

    /// <summary>
    /// A null or unknown id falls back to the enum's default value.
    /// </summary>
    public static LayerImageFilter FromId(string? id) =>
        All.FirstOrDefault(f => string.Equals(Id(f), id, StringComparison.OrdinalIgnoreCase));

    public static string Label(LayerImageFilter filter) => GCodeCommon.ObterDescricao(filter);

    public static bool UsesDetail(LayerImageFilter filter) =>
        filter is LayerImageFilter.Outline or LayerImageFilter.Sketch;

    public static bool UsesThreshold(LayerImageFilter filter) =>
        filter is LayerImageFilter.Silhouette or LayerImageFilter.Outline
              or LayerImageFilter.Ordered;

    /// <summary>
    /// Contorno, esboço e pontilhado ordenado precisam de pixels quadrados.
    /// </summary>
    public static bool NeedsSquarePixels(LayerImageFilter filter) =>
        filter is LayerImageFilter.Outline or LayerImageFilter.Sketch or LayerImageFilter.Ordered;
}

/// <summary>
/// Ajustes e efeitos por arte de layer, aplicados sobre a imagem original.
/// </summary>
public readonly record struct RasterImageFilterOptions(
    LayerImageFilter Filter,
    int Brightness,
    int Contrast,
    int Detail,
    bool Invert,
    int Threshold)
{
    /// <summary>
    /// Detail and Threshold are left out because they only take effect with a filter other than
    /// Original.
    /// </summary>
    public bool IsIdentity => Filter == LayerImageFilter.Original
        && Brightness == 0 && Contrast == 0 && !Invert;

    public bool NeedsSquarePixels =>
        !IsIdentity && LayerImageFilters.NeedsSquarePixels(Filter);
}

/// <summary>
/// Filtros de preto e branco, no formato do image.js de referência, e o ajuste de
/// brilho/contraste aplicado na mesma passada.
/// </summary>
public static class RasterImageFilter
{
    /// <summary>Matriz de Bayer 4x4 do pontilhado ordenado.</summary>
    private static readonly int[] Bayer =
    {
        0,  8,  2, 10,
       12,  4, 14,  6,
        3, 11,  1,  9,
       15,  7, 13,  5,
    };

    /// <summary>
    /// Aplica ajustes e efeito diretamente nos pixels do bitmap premultiplicado, em
    /// posse do chamador.
    /// </summary>
    public static void Apply(SKBitmap bitmap, RasterImageFilterOptions options)
    {
        // An identity setting leaves the bitmap untouched, alpha included.
        if (options.IsIdentity) return;

        // The channel offsets below assume B, G, R, A byte order.
        if (bitmap.ColorType != SKColorType.Bgra8888)
            throw new ArgumentException("O filtro espera um bitmap Bgra8888.", nameof(bitmap));

        int w = bitmap.Width, h = bitmap.Height;
        if (w < 1 || h < 1) return;

        int threshold = Math.Clamp(options.Threshold, 0, 255);
        // A detail of zero or below selects 8.
        int detail = options.Detail > 0 ? Math.Clamp(options.Detail, LayerImageFilters.MinDetail, LayerImageFilters.MaxDetail) : LayerImageFilters.DefaultDetail;
        double[] tones = BuildToneTable(options.Brightness, options.Contrast);

        var pixelSpan = bitmap.GetPixelSpan();
        // This reinterprets the read-only span as writable, so results are written straight into
        // the bitmap's own pixel memory.
        var pixels = MemoryMarshal.CreateSpan(ref MemoryMarshal.GetReference(pixelSpan), pixelSpan.Length);
        int stride = bitmap.RowBytes;   // Stride de bytes do pixmap.

        if (options.Filter == LayerImageFilter.Original)
        {
            ApplyOriginal(pixels, w, h, stride, tones, options.Invert);
            return;
        }

        // Tone and Invert are already in gray, so Negative, Poster and the thresholds act on the
        // adjusted values.
        float[] gray = BuildGray(pixels, w, h, stride, tones, options.Invert);
        float[] result = options.Filter switch
        {
            LayerImageFilter.Outline => Outline(gray, w, h, detail, threshold),
            LayerImageFilter.Sketch => Sketch(gray, w, h, detail),
            _ => gray,
        };

        for (int y = 0; y < h; y++)
        {
            int rowBase = y * stride;
            for (int x = 0; x < w; x++)
            {
                double v = result[y * w + x];
                switch (options.Filter)
                {
                    case LayerImageFilter.Silhouette:
                        v = v < threshold ? 0 : 255;
                        break;
                    case LayerImageFilter.Negative:
                        v = 255 - v;
                        break;
                    case LayerImageFilter.Poster:
                        // This gives four levels: 0, 85, 170 and 255. For example, 128 maps to
                        // floor(2.006) * 85 = 170.
                        v = RoundJs(v / 85) * 85;
                        break;
                    case LayerImageFilter.Ordered:
                        // Corte da matriz deslocado pelo threshold:
                        // (Bayer[...] + 0.5) * 16 + threshold - 128.
                        double cutoff = (Bayer[(y % 4) * 4 + x % 4] + 0.5) * 16 + threshold - 128;
                        // With threshold 128 the cutoffs run from 8 (Bayer 0) to 248 (Bayer 15). A
                        // higher threshold raises every cutoff and so turns more pixels black.
                        v = v < cutoff ? 0 : 255;
                        break;
                }

                byte lum = ToByte(v);
                int idx = rowBase + x * 4;
                pixels[idx] = pixels[idx + 1] = pixels[idx + 2] = lum;
                // The output is opaque because transparency was already composited over white.
                pixels[idx + 3] = 255;
            }
        }
    }

    /// <summary>Tabela de tons do brilho e contraste do image.js de referência.</summary>
    private static double[] BuildToneTable(int brightness, int contrast)
    {
        // Contrast is clamped to ±100. Contrast 60 doubles distances from 128, and -100 scales
        // them by about 0.31.
        double factor = Math.Pow(2.0, Math.Max(-LayerImageFilters.MaxAdjust, Math.Min(LayerImageFilters.MaxAdjust, contrast)) / 60.0);
        // Brightness 100 adds 255, enough to push any value to white.
        double offset = brightness * 2.55;
        var t = new double[256];
        for (int v = 0; v < 256; v++)
            t[v] = Clamp255((v - 128) * factor + 128 + offset);

        return t;
    }

    /// <summary>
    /// Canal sobre branco de um pixel premultiplicado, igual ao over da referência ao
    /// desenhar transparente sobre branco.
    /// </summary>
    private static int OverWhite(byte premultiplied, byte alpha) => Math.Min(255, premultiplied + 255 - alpha);

    /// <summary>Original: só o tom, sem virar o pixel em preto e branco puro.</summary>
    private static void ApplyOriginal(Span<byte> pixels, int w, int h, int stride, double[] tones, bool invert)
    {
        var map = new byte[256];
        for (int v = 0; v < 256; v++)
        {
            byte tone = ToByte(tones[v]);
            map[v] = invert ? (byte)(255 - tone) : tone;
        }

        for (int y = 0; y < h; y++)
        {
            int rowBase = y * stride;
            for (int x = 0; x < w; x++)
            {
                int idx = rowBase + x * 4;
                byte alpha = pixels[idx + 3];
                // Each channel is mapped on its own, so colour survives.
                byte b = map[OverWhite(pixels[idx + 0], alpha)];
                byte g = map[OverWhite(pixels[idx + 1], alpha)];
                byte r = map[OverWhite(pixels[idx + 2], alpha)];
                pixels[idx + 0] = b;
                pixels[idx + 1] = g;
                pixels[idx + 2] = r;
                pixels[idx + 3] = 255;
            }
        }
    }

    /// <summary>Mapa de cinzas com o tom aplicado, sem threshold.</summary>
    private static float[] BuildGray(Span<byte> pixels, int w, int h, int stride, double[] tones, bool invert)
    {
        var gray = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            int rowBase = y * stride;
            for (int x = 0; x < w; x++)
            {
                int idx = rowBase + x * 4;
                byte alpha = pixels[idx + 3];
                // BT.709, no mesmo over da referência.
                double v = 0;
                // In Bgra8888 red sits at offset 2 and blue at offset 0.
                v += tones[OverWhite(pixels[idx + 2], alpha)] * 0.2126;
                v += tones[OverWhite(pixels[idx + 1], alpha)] * 0.7152;
                v += tones[OverWhite(pixels[idx + 0], alpha)] * 0.0722;
                // Invert applies after weighting, so it flips the final luminance.
                gray[y * w + x] = (float)(invert ? 255 - v : v);
            }
        }

        return gray;
    }

    /// <summary>
    /// Blur box separável (horizontal, depois vertical), com a janela truncada nas bordas.
    /// </summary>
    private static float[] Blur(float[] gray, int w, int h, int radius)
    {
        var tmp = new float[gray.Length];
        var result = new float[gray.Length];

        for (int y = 0; y < h; y++)
        {
            // These are running box sums in double, updated by adding one sample and removing one
            // per step.
            double sum = 0;
            int count = 0;
            for (int x = 0; x < w; x++)
            {
                if (x == 0)
                {
                    // The first window covers columns 0..radius, cut at the image width.
                    for (int k = 0; k <= Math.Min(radius, w - 1); k++) { sum += gray[y * w + k]; count++; }
                }
                else
                {
                    if (x + radius < w) { sum += gray[y * w + x + radius]; count++; }
                    // count tracks only samples inside the image, so edges average fewer values.
                    // With radius 2, x = 0 averages 3 columns.
                    if (x - radius - 1 >= 0) { sum -= gray[y * w + x - radius - 1]; count--; }
                }

                tmp[y * w + x] = (float)(sum / count);
            }
        }

        for (int x = 0; x < w; x++)
        {
            double sum = 0;
            int count = 0;
            for (int y = 0; y < h; y++)
            {
                if (y == 0)
                {
                    for (int k = 0; k <= Math.Min(radius, h - 1); k++) { sum += tmp[k * w + x]; count++; }
                }
                else
                {
                    if (y + radius < h) { sum += tmp[(y + radius) * w + x]; count++; }
                    if (y - radius - 1 >= 0) { sum -= tmp[(y - radius - 1) * w + x]; count--; }
                }

                result[y * w + x] = (float)(sum / count);
            }
        }

        return result;
    }

    /// <summary>
    /// Esboço pelo dodge da referência: gray * 255 / blur, limitado a 0..255.
    /// </summary>
    private static float[] Sketch(float[] gray, int w, int h, int detail)
    {
        float[] dodge = Blur(gray, w, h, (int)RoundJs(detail));

        var result = new float[gray.Length];
        for (int index = 0; index < gray.Length; index++)
        {
            // The floor of 1 avoids dividing by zero in black areas. For example, gray 100 over a
            // blur of 200 gives 127.5, and a pixel equal to its blur gives 255.
            double div = gray[index] * 255d / Math.Max(1d, dodge[index]);
            result[index] = (float)Clamp255(div);
        }

        return result;
    }

    /// <summary>
    /// Contorno pelo Sobel da referência: borra com detail / 4 e marca de preto onde a
    /// magnitude do gradiente supera 255 - threshold (mínimo 8).
    /// </summary>
    private static float[] Outline(float[] gray, int w, int h, int detail, int threshold)
    {
        // Detail 8 gives radius 2, and detail 2 gives round(0.5) = 1. The radius never drops below
        // 1.
        float[] smooth = Blur(gray, w, h, Math.Max(1, (int)RoundJs(detail / 4.0)));

        // Coordinates are clamped, so the Sobel kernel repeats edge pixels.
        double At(int x, int y) => smooth[Math.Max(0, Math.Min(h - 1, y)) * w + Math.Max(0, Math.Min(w - 1, x))];

        var result = new float[gray.Length];
        Array.Fill(result, 255f);

        // Threshold 128 needs a gradient above 127. The floor of 8 still applies at threshold 255.
        double core = Math.Max(8, 255 - threshold);
        // These bands sit 1e-6 on each side of core squared. Squares clearly outside them decide
        // alone.
        double bandLowSquared = Math.Pow(core * (1 - 1e-6), 2);
        double bandHighSquared = Math.Pow(core * (1 + 1e-6), 2);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Pesos Sobel sobre a vizinhança 3x3, com as bordas repetidas.
                double vx = -At(x - 1, y - 1) + At(x + 1, y - 1)
                          - 2 * At(x - 1, y) + 2 * At(x + 1, y)
                          - At(x - 1, y + 1) + At(x + 1, y + 1);

                double vy = -At(x - 1, y - 1) - 2 * At(x, y - 1) - At(x + 1, y - 1)
                          + At(x - 1, y + 1) + 2 * At(x, y + 1) + At(x + 1, y + 1);

                // Fora da faixa estreita em torno do limiar, a soma dos quadrados decide;
                // dentro dela, a norma exata decide.
                double sum = vx * vx + vy * vy;
                // Only squares inside the band pay for the exact HypotV8 norm.
                if (!(sum > bandHighSquared || (sum >= bandLowSquared && HypotV8(vx, vy) > core)))
                    continue;

                result[y * w + x] = 0;
            }
        }

        return result;
    }

    /// <summary>Como o Math.round do JavaScript: arredonda para cima em .5.</summary>
    private static double RoundJs(double n) => Math.Floor(n + 0.5);
    private static double Clamp255(double n) => Math.Max(0, Math.Min(255, n));

    private static byte ToByte(double v)
    {
        // NaN and non-positive values become 0.
        if (double.IsNaN(v) || v <= 0) return 0;
        if (v >= 255) return 255;
        // Ties round to even: 127.5 and 128.5 both give 128.
        return (byte)Math.Round(v, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Norma no estilo do hypot do V8: escala pelo maior termo, para evitar overflow dos
    /// quadrados, e soma os quadrados com compensação de Kahan.
    /// </summary>
    internal static double HypotV8(double a, double b)
    {
        a = Math.Abs(a);
        b = Math.Abs(b);
        double max = a > b ? a : b;
        // When both inputs are zero the function returns 0, which also avoids dividing by max.
        if (max == 0) return 0;

        double sum = 0;
        double sumCompensation = 0;

        double xn = a / max;
        // The compensation is zero here and is carried into the second term.
        double xsq = xn * xn - sumCompensation;
        double xsum = sum + xsq;
        sumCompensation = (xsum - sum) - xsq;
        sum = xsum;

        double yn = b / max;
        double ysq = yn * yn - sumCompensation;
        double ysum = sum + ysq;
        sumCompensation = (ysum - sum) - ysq;
        sum = ysum;

        // For example, hypot(3, 4) scales to 0.75² + 1 = 1.5625, then sqrt gives 1.25, times 4 is
        // 5.
        return Math.Sqrt(sum) * max;
    }
}
