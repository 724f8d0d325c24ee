/*
 * Turns an RGBA byte buffer (four bytes per pixel, row-major) into boolean masks, each paired with
 * a "#RRGGBB" fill, using the method picked in the options. Pixels with alpha 0 are skipped, so
 * they stay false in every mask, Invert included. Brightness cutoff and edge detection return one
 * black region. Grayscale returns one region per level, lightest first, with nested masks. Color
 * quantization runs a sampled k-means and returns one region per cluster.
 */
namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

public static class ImageTraceMaskBuilder
{
    /// <summary>
    /// Mask is indexed [y, x] with dimensions [height, width], matching the pixel loops below.
    /// </summary>
    public readonly record struct Region(bool[,] Mask, string FillHex);

    public static List<Region> BuildMasks(
        byte[] rgba, int width, int height, ImageTraceOptions options)
    {
        // Bad sizes or a buffer shorter than width*height*4 bytes return an empty list, as does an
        // unknown method.
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
            return [];

        return options.Method switch
        {
            ImageTraceMethod.BrightnessCutoff => BuildBrightnessCutoff(rgba, width, height, options),
            ImageTraceMethod.EdgeDetection => BuildEdgeDetection(rgba, width, height, options),
            ImageTraceMethod.Grayscale => BuildGrayscale(rgba, width, height, options),
            ImageTraceMethod.ColorQuantization => BuildColorQuantization(rgba, width, height, options),
            _ => []
        };
    }

    /// <summary>
    /// Alpha is the fourth byte of each pixel; zero means fully transparent.
    /// </summary>
    private static byte AlphaAt(byte[] rgba, int width, int x, int y) =>
        rgba[(y * width + x) * 4 + 3];

    private static (byte R, byte G, byte B) RgbAt(byte[] rgba, int width, int x, int y)
    {
        var index = (y * width + x) * 4;
        return (rgba[index], rgba[index + 1], rgba[index + 2]);
    }

    /// <summary>
    /// Weighted luma with weights summing to 1, e.g. pure red (255,0,0) gives round(76.245) = 76.
    /// </summary>
    private static byte Luminance(byte r, byte g, byte b) =>
        (byte)Math.Clamp((int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b), 0, 255);

    private static byte[,] BuildLuminanceGrid(byte[] rgba, int width, int height)
    {
        var grid = new byte[height, width];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var (r, g, b) = RgbAt(rgba, width, x, y);
            grid[y, x] = Luminance(r, g, b);
        }
        return grid;
    }

    private static List<Region> BuildBrightnessCutoff(
        byte[] rgba, int width, int height, ImageTraceOptions options)
    {
        var mask = new bool[height, width];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            if (AlphaAt(rgba, width, x, y) == 0) continue;

            var (r, g, b) = RgbAt(rgba, width, x, y);
            // A pixel matches when its luminance is at most Threshold; with the default 250 only
            // near-white pixels are left out.
            var isMatch = Luminance(r, g, b) <= options.Threshold;
            mask[y, x] = options.Invert ? !isMatch : isMatch;
        }
        return [new Region(mask, "#000000")];
    }

    private static List<Region> BuildEdgeDetection(
        byte[] rgba, int width, int height, ImageTraceOptions options)
    {
        var lum = new int[height, width];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            if (AlphaAt(rgba, width, x, y) == 0)
            {
                // Transparente = fundo claro.
                lum[y, x] = 255;
                continue;
            }
            var (r, g, b) = RgbAt(rgba, width, x, y);
            lum[y, x] = Luminance(r, g, b);
        }

        // Clamping the coordinates makes border pixels reuse the nearest edge value, so the 3x3
        // kernel never reads outside the grid.
        int At(int x, int y)
        {
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
            return lum[y, x];
        }

        var mask = new bool[height, width];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            if (AlphaAt(rgba, width, x, y) == 0) continue;

            // Sobel 3x3
            var gx = (At(x + 1, y - 1) + 2 * At(x + 1, y) + At(x + 1, y + 1))
                     - (At(x - 1, y - 1) + 2 * At(x - 1, y) + At(x - 1, y + 1));
            var gy = (At(x - 1, y + 1) + 2 * At(x, y + 1) + At(x + 1, y + 1))
                     - (At(x - 1, y - 1) + 2 * At(x, y - 1) + At(x + 1, y - 1));
            // gx is the horizontal gradient and gy the vertical one; a sharp 0-to-255 step gives
            // |gx| = 1020, and the magnitude can reach about 1442, so it is capped at 255 before
            // the Threshold test.
            var magnitude = Math.Sqrt((double)gx * gx + (double)gy * gy);

            var isMatch = Math.Min(255.0, magnitude) >= options.Threshold;
            mask[y, x] = options.Invert ? !isMatch : isMatch;
        }
        return [new Region(mask, "#000000")];
    }

    private static List<Region> BuildGrayscale(
        byte[] rgba, int width, int height, ImageTraceOptions options)
    {
        // Level counts outside 2–8 are clamped.
        var k = Math.Clamp(options.GrayLevels, 2, 8);
        var grid = BuildLuminanceGrid(rgba, width, height);
        var regions = new List<Region>(k);

        // Banda mais clara primeiro: cada região é "luminância <= threshold_i", então o
        // próximo threshold (mais escuro) cobre uma parte da mesma área com cor mais escura.
        for (var level = k; level >= 1; level--)
        {
            // With k = 4 the thresholds are 255, 191, 128 (127.5 rounds to even) and 64. Without
            // Invert, each darker mask is a subset of the lighter one, and the first mask covers
            // every opaque pixel.
            var threshold = (int)Math.Round(255.0 * level / k);
            var mask = new bool[height, width];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                if (AlphaAt(rgba, width, x, y) == 0) continue;

                var isMatch = grid[y, x] <= threshold;
                mask[y, x] = options.Invert ? !isMatch : isMatch;
            }

            // The band is filled with the gray of its own threshold, so the k = 4 fills run from
            // #FFFFFF down to #404040.
            var fillGray = (byte)threshold;
            regions.Add(new Region(mask, ToHex(fillGray, fillGray, fillGray)));
        }
        return regions;
    }

    private static List<Region> BuildColorQuantization(
        byte[] rgba, int width, int height, ImageTraceOptions options)
    {
        // Cluster counts outside 2–16 are clamped.
        var k = Math.Clamp(options.ColorCount, 2, 16);
        const int maxCentroidSamples = 20_000;

        // Amostra determinística e espalhada (sem Random) para acelerar o k-means.
        var samples = new List<(int R, int G, int B)>();
        var opaquePixelCount = 0;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // The first pass only counts opaque pixels, so the sampling stride below can be worked
            // out.
            if (AlphaAt(rgba, width, x, y) != 0) opaquePixelCount++;
        }
        if (opaquePixelCount == 0) return [];

        // Rounded-up division: 100,000 opaque pixels give stride 5. With 30,000, stride is 2, so
        // the samples are spread over the whole image.
        var stride = Math.Max(1, (opaquePixelCount + maxCentroidSamples - 1) / maxCentroidSamples);
        var counter = 0;
        for (var y = 0; y < height && samples.Count < maxCentroidSamples; y++)
        for (var x = 0; x < width && samples.Count < maxCentroidSamples; x++)
        {
            if (AlphaAt(rgba, width, x, y) == 0) continue;

            counter++;
            // Only every stride-th opaque pixel is sampled, and the loops stop at 20,000 samples.
            if (counter % stride != 0) continue;

            var (r, g, b) = RgbAt(rgba, width, x, y);
            samples.Add((r, g, b));
        }
        if (samples.Count == 0) return [];

        // Init centróides só de amostras já espalhadas espacialmente (pixels opacos).
        k = Math.Min(k, samples.Count);
        var centroids = new (double R, double G, double B)[k];
        for (var i = 0; i < k; i++)
        {
            // Starting centroids come from evenly spaced sample indices, e.g. 20,000 samples with
            // k = 5 gives indices 0, 4000, 8000, 12000 and 16000.
            var (r, g, b) = samples[i * samples.Count / k];
            centroids[i] = (r, g, b);
        }

        // A fixed eight assign-and-average iterations run, with no convergence test.
        for (var iter = 0; iter < 8; iter++)
        {
            var sumR = new double[k];
            var sumG = new double[k];
            var sumB = new double[k];
            var count = new int[k];

            foreach (var (r, g, b) in samples)
            {
                var nearest = NearestCentroid(centroids, r, g, b);
                sumR[nearest] += r;
                sumG[nearest] += g;
                sumB[nearest] += b;
                count[nearest]++;
            }

            for (var i = 0; i < k; i++)
            {
                // A cluster that got no samples keeps its previous centroid, which avoids dividing
                // by zero.
                if (count[i] == 0) continue;
                centroids[i] = (sumR[i] / count[i], sumG[i] / count[i], sumB[i] / count[i]);
            }
        }

        var masks = new bool[k][,];
        for (var i = 0; i < k; i++)
            masks[i] = new bool[height, width];

        // Every opaque pixel, not just the samples, goes to its nearest final centroid. A cluster
        // may end up with an empty mask, but it is still returned.
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            if (AlphaAt(rgba, width, x, y) == 0) continue;

            var (r, g, b) = RgbAt(rgba, width, x, y);
            var nearest = NearestCentroid(centroids, r, g, b);
            // Invert não se aplica à quantização de cores.
            masks[nearest][y, x] = true;
        }

        var regions = new List<Region>(k);
        for (var i = 0; i < k; i++)
        {
            var (cr, cg, cb) = centroids[i];
            regions.Add(new Region(masks[i],
                ToHex((byte)Math.Round(cr), (byte)Math.Round(cg), (byte)Math.Round(cb))));
        }
        return regions;
    }

    /// <summary>
    /// Uses squared Euclidean distance in RGB. The strict &lt; sends ties to the lowest index, so
    /// duplicate centroids leave the later copy with no pixels.
    /// </summary>
    private static int NearestCentroid((double R, double G, double B)[] centroids, double r, double g, double b)
    {
        var best = 0;
        var bestDist = double.MaxValue;
        for (var i = 0; i < centroids.Length; i++)
        {
            var dr = centroids[i].R - r;
            var dg = centroids[i].G - g;
            var db = centroids[i].B - b;
            var dist = dr * dr + dg * dg + db * db;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Each channel becomes two uppercase hex digits, e.g. (0, 158, 226) gives "#009EE2".
    /// </summary>
    private static string ToHex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";
}
