using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Finds every mark of a scan and fits the grid into those marks.
///
/// The center of a confirmed mark is the best estimate available for its position: the
/// calibration is a least-squares adjustment of a straight grid over those centers.
/// </summary>
public static partial class ScanMarkDetector
{
    /// <summary>
    /// The threshold as a fraction of the window's mean: Bradley's.
    /// </summary>
    private const double BradleyThreshold = 0.15;

    /// <summary>
    /// The floor under the relative threshold: a pixel is ink only when its contrast
    /// against the window's mean also passes this absolute value.
    /// </summary>
    private const int MinContrast = 12;

    /// <summary>
    /// The smallest component worth calling a mark.
    /// </summary>
    private const int MinComponentPixels = 6;

    /// <summary>
    /// Offset between the mark's ARRAY INDEX and its DRAWING COORDINATE.
    ///
    /// An index is an integer — the pixel a point lands in — and the drawing spans the
    /// image from corner to corner. With one point in the middle of each pixel the mark's
    /// center is the pixel index plus HALF the pixel.
    /// </summary>
    private const double PixelCenter = 0.5;

    /// <summary>From pixel index to drawing coordinates.</summary>
    private static (double X, double Y) ToImageCoordinates((double X, double Y) index)
        => (index.X + PixelCenter, index.Y + PixelCenter);

    /// <param name="gray">Luminance, 0 to 255, width × height.</param>
    public static ScanDetection? Detect(byte[] gray, int width, int height, CalibrationPattern pattern)
    {
        if (gray.Length != width * height)
            throw new ArgumentException("Tamanho da imagem não bate com os pixels.");

        // Each polarity is detected by ITSELF: dark marks on a light background and
        // light marks on a dark one. A polarity that finds no shape drops out.
        var shapes = new[] { true, false }
            .Select(darkInk => Prepare(gray, width, height, pattern, darkInk))
            .Where(shapes => shapes.Count > 0)
            .ToList();
        // Neither polarity found four marks of one size.
        if (shapes.Count == 0) return null;

        // It decides first on HOW MANY CELLS the grid holds, then on how many marks the
        // finished detection found.
        var bestNative = shapes.Max(shapes => shapes.Max(p => p.NativeCount));
        // Polarities are compared first by their best native count, then by found count. A tie
        // keeps the earlier one, and dark ink comes first.
        ScanDetection? best = null;
        foreach (var prepared in shapes.Where(shapes => shapes.Max(p => p.NativeCount) == bestNative))
        {
            var detection = FinishBestShape(prepared);
            if (best is null || detection.FoundCount > best.FoundCount) best = detection;
        }
        return best;
    }

    /// <summary>
    /// One polarity, alone — what the tests test.
    /// </summary>
    internal static ScanDetection? DetectWithPolarity(byte[] gray, int width, int height, CalibrationPattern pattern, bool darkInk)
    {
        var shapes = Prepare(gray, width, height, pattern, darkInk);
        return shapes.Count == 0 ? null : FinishBestShape(shapes);
    }

    private static ScanDetection FinishBestShape(List<PreparedShape> shapes)
    {
        var top = shapes.Max(p => p.NativeCount);
        ScanDetection? best = null;
        foreach (var prepared in shapes.Where(p => p.NativeCount == top))
        {
            var detection = Finish(prepared);
            // Among the extents tied on native count, an orientation read from marks beats an
            // assumed one. Otherwise the first extent stays.
            if (best is null || (detection.OrientationFromMarks && !best.OrientationFromMarks)) best = detection;
        }
        // Callers pass only non-empty lists, so the loop runs at least once.
        return best!;
    }

    /// <summary>The part of the job that depends on the polarity: binarization and model.</summary>
    private static List<PreparedShape> Prepare(byte[] gray, int width, int height, CalibrationPattern pattern, bool darkInk)
    {
        var none = new List<PreparedShape>();

        var (ink, weight) = Binarize(gray, width, height, darkInk);
        var (components, labels) = Label(ink, weight, width, height);

        var rings = components.Where(c => IsRingShaped(c, labels, width, gray, darkInk)).ToList();
        // Fewer than four marks cannot give the four corners the homography needs.
        if (rings.Count < 4) return none;

        // Marks share one size: a component far from the median size — a shadow from the
        // cropping of the photograph, an antialiasing blob inside a speckle — is not a mark.
        var medianSize = rings.Select(c => c.Size).OrderBy(s => s).ElementAt(rings.Count / 2);
        // Both bounds are strict. A median of 20 keeps sizes strictly between 14 and 28.
        rings = rings.Where(c => c.Size > medianSize * 0.7 && c.Size < medianSize * 1.4).ToList();
        if (rings.Count < 4) return none;

        // Component does not override equality, so this set matches by reference.
        var ringSet = new HashSet<Component>(rings);

        // The center is each ring's own weighted centroid: it follows the drawn laser.
        var centers = rings.Select(c => ToImageCoordinates(RefineCenter(c, gray, ink, labels, width, height, darkInk))).ToList();
        var points = centers.Select(c => new ValueTuple<double, double>(c.X, c.Y)).ToList();
        var ring = RingGeometry(rings);
        // The non-ring components at least 0.8 of a ring's outer size are kept for the orientation
        // probes.
        var others = components
            .Where(c => !ringSet.Contains(c) && c.Count >= MinComponentPixels)
            .Where(c => Math.Max(c.BoxW, c.BoxH) >= 0.8 * ring.OuterDiameter)
            .ToList();
        var ringRadius = rings.Average(c => c.Size) / 2.0;

        // A square pattern has one extent; otherwise both assignments of rows and columns are
        // tried.
        var extents = pattern.IsSquare
            ? [(pattern.Rows, pattern.Columns)]
            : new[] { (pattern.Rows, pattern.Columns), (pattern.Columns, pattern.Rows) };

        var shapes = new List<PreparedShape>();
        foreach (var (nI, nJ) in extents)
        {
            var shape = PrepareShape(centers, points, weight, width, height, ring, others, ringRadius, pattern, nI, nJ);
            if (shape is not null) shapes.Add(shape);
        }
        return shapes;
    }

    /// <summary>The image-derived part of a detection: grid, model, orientation inputs.</summary>
    private static PreparedShape? PrepareShape(
        List<ValueTuple<double, double>> centers, List<ValueTuple<double, double>> points, float[] weight,
        int width, int height, RingShape ring, List<Component> others, double ringRadius,
        CalibrationPattern pattern, int nI, int nJ)
    {
        // The lattice from the points, its model, and the holes filled from the model's
        // prediction before the model is fitted again over the grown grid.
        var corner = LatticeBuilder.Build(points, nI, nJ, out var extent);
        var model = corner is null ? null : FitModel(corner);
        if (corner is not null && model is not null)
        {
            FillFromModel(corner, model, points);
            // If the refit fails, the model from before the fill is kept.
            model = FitModel(corner) ?? model;
        }

        // THE HOMOGRAPHY IS ALWAYS EVALUATED: when the grid it assigns holds more cells
        // than the lattice, it replaces the lattice.
        var recovered = CornerHomographyGrid(centers, nI, nJ);
        // The homography grid replaces the lattice only with strictly more cells; a tie keeps the
        // lattice.
        if (recovered is not null &&
            (corner is null || model is null || Count(recovered.Value.Grid) > Count(corner)))
        {
            corner = recovered.Value.Grid;
            model = FitModel(corner);
        }

        if (corner is null || model is null) return null;

        // NativeCount is the cell count of the grid as prepared here.
        return new PreparedShape(pattern, width, height, weight, ring, others, ringRadius, points, nI, nJ, corner, model, extent, Count(corner));
    }

    /// <summary>
    /// Bradley's adaptive threshold: a pixel is ink when its contrast against the mean of
    /// the window around it passes the relative threshold and the absolute floor. The
    /// weight of an ink pixel is its contrast.
    /// </summary>
    /// <remarks>
    /// The window MEAN, not a maximum brightness of the neighborhood.
    /// </remarks>
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    internal static (bool[] Ink, float[] Weight) Binarize(byte[] gray, int width, int height, bool darkInk)
    {
        // BRADLEY-ROTH INTEGRAL IMAGE.
        var sum = new long[(width + 1) * (height + 1)];
        // The integral image carries an extra zero row and column, so every window sum below is
        // four lookups with no edge tests.
        for (var y = 0; y < height; y++)
        {
            long rowSum = 0;
            for (var x = 0; x < width; x++)
            {
                rowSum += gray[y * width + x];
                sum[(y + 1) * (width + 1) + x + 1] = sum[y * (width + 1) + x + 1] + rowSum;
            }
        }

        // The half window is at least 8 pixels, otherwise 1/32 of the longer side. A 1024-pixel
        // side gives half = 32, a 65 × 65 window.
        var half = Math.Max(8, Math.Max(width, height) / 32);
        var ink = new bool[width * height];
        var weight = new float[width * height];

        for (var y = 0; y < height; y++)
        {
            // Windows are clipped at the image border, and the area is the clipped count, so the
            // mean stays a true mean at the edges.
            var y0 = Math.Max(0, y - half);
            var y1 = Math.Min(height, y + half + 1);
            for (var x = 0; x < width; x++)
            {
                var x0 = Math.Max(0, x - half);
                var x1 = Math.Min(width, x + half + 1);
                var area = (x1 - x0) * (y1 - y0);
                var mean = (double)(sum[y1 * (width + 1) + x1] - sum[y0 * (width + 1) + x1] - sum[y1 * (width + 1) + x0] + sum[y0 * (width + 1) + x0]) / area;

                var pixel = gray[y * width + x];
                var contrast = darkInk ? mean - pixel : pixel - mean;
                // For light ink the relative threshold applies to the headroom above the mean. At
                // a mean of 40 it is (255 − 40) × 0.15 ≈ 32; dark ink at a mean of 200 gets 30.
                var threshold = darkInk ? mean * BradleyThreshold : (255 - mean) * BradleyThreshold;

                // The comparison is strict. The absolute floor governs dark backgrounds: at a mean
                // of 60 the relative threshold is 9, so 12 applies. Non-ink pixels keep weight 0,
                // which later code reads as "no ink".
                if (contrast > Math.Max(threshold, MinContrast)) { ink[y * width + x] = true; weight[y * width + x] = (float)contrast; }
            }
        }
        return (ink, weight);
    }

    /// <summary>Flood fill in 8-neighborhood, weighting each pixel by its contrast.</summary>
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    internal static (List<Component> Components, int[] Labels) Label(bool[] ink, float[] weight, int width, int height)
    {
        var labels = new int[width * height];
        var components = new List<Component>();
        var stack = new Stack<int>();

        for (var start = 0; start < ink.Length; start++)
        {
            if (!ink[start] || labels[start] != 0) continue;

            var component = new Component();
            components.Add(component);
            // Labels start at 1 and equal the component's index plus one; 0 stays background.
            var label = components.Count;
            component.Label = label;

            // A pixel is labeled before it is pushed, so each one enters the stack once. The
            // explicit stack keeps large components off the call stack.
            labels[start] = label;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                var px = p % width;
                var py = p / width;
                double w = weight[p];

                component.Count++;
                component.SumW += w;
                component.SumWX += w * px;
                component.SumWY += w * py;
                component.MinX = Math.Min(component.MinX, px);
                component.MaxX = Math.Max(component.MaxX, px);
                component.MinY = Math.Min(component.MinY, py);
                component.MaxY = Math.Max(component.MaxY, py);

                for (var dy = -1; dy <= 1; dy++)
                {
                    var yy = py + dy;
                    if (yy < 0 || yy >= height) continue;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var xx = px + dx;
                        if (xx < 0 || xx >= width) continue;

                        var n = yy * width + xx;
                        if (!ink[n] || labels[n] != 0) continue;
                        labels[n] = label;
                        stack.Push(n);
                    }
                }
            }
        }

        return (components, labels);
    }

    /// <summary>
    /// A mark is a RING — a hollow component whose center is not its own — or a
    /// component with a gray hole (see <see cref="HasGrayHole"/>).
    /// </summary>
    /// <param name="labels">Index of the component of each position, 0 for background.</param>
    /// <param name="width">Image width in pixels.</param>
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    internal static bool IsRingShaped(Component c, int[] labels, int width, byte[] gray, bool darkInk)
    {
        if (c.Count < MinComponentPixels || c.BoxW < 5 || c.BoxH < 5) return false;

        // A mark is roughly round: an elongated thing is an artifact, not a laser.
        var aspect = (double)c.BoxW / c.BoxH;
        if (aspect < 0.75 || aspect > 1.33) return false;

        // The weighted centroid lies inside the box, so this index is inside the image. The hollow
        // test below allows at most 60% fill, e.g. 60 pixels in a 10 × 10 box.
        var cx = (int)Math.Round(c.CenterX);
        var cy = (int)Math.Round(c.CenterY);

        // The center of the mark is NOT painted: the component fills little of its box
        // and the ring encloses its center without covering it.
        if (c.Count <= 0.6 * c.BoxW * c.BoxH && labels[cy * width + cx] != c.Label) return true;

        return HasGrayHole(c, labels, width, gray, darkInk);
    }

    /// <summary>
    /// Whether the component stands out from the backdrop around its box and its own
    /// middle falls back toward that backdrop — a hole that the threshold did not cut.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    private static bool HasGrayHole(Component c, int[] labels, int width, byte[] gray, bool darkInk)
    {
        // ink INVERTED for dark marks: the more ink, the higher the value.
        double Ink(int i) => darkInk ? 255 - gray[i] : gray[i];

        var height = labels.Length / width;

        // The component's own pixels inside its bounding box.
        var side = new List<double>(c.Count);
        for (var y = c.MinY; y <= c.MaxY; y++)
            for (var x = c.MinX; x <= c.MaxX; x++)
                if (labels[y * width + x] == c.Label) side.Add(Ink(y * width + x));
        if (side.Count == 0) return false;

        side.Sort();
        // Inside is the mean of the strongest 30% of the component's own pixels. For 50 pixels it
        // averages the top 15.
        var inside = side.Skip((int)(side.Count * 0.7)).Average();

        // Two rings of background around the box.
        double sum = 0;
        var n = 0;
        for (var y = c.MinY - 2; y <= c.MaxY + 2; y++)
        {
            for (var x = c.MinX - 2; x <= c.MaxX + 2; x++)
            {
                if (x >= c.MinX && x <= c.MaxX && y >= c.MinY && y <= c.MaxY) continue;
                if (x < 0 || y < 0 || x >= width || y >= height || labels[y * width + x] != 0) continue;
                sum += Ink(y * width + x);
                n++;
            }
        }
        if (n == 0) return false;

        var around = sum / n;
        // The component must stand at least 12 levels above the unlabeled pixels in a two-pixel
        // border around its box.
        if (inside - around < 12) return false;

        // The 3×3 middle of the box.
        var cx = (c.MinX + c.MaxX) / 2;
        var cy = (c.MinY + c.MaxY) / 2;
        double core = 0;
        var m = 0;
        for (var y = cy - 1; y <= cy + 1; y++)
        {
            for (var x = cx - 1; x <= cx + 1; x++)
            {
                if (x < 0 || y < 0 || x >= width || y >= height) continue;
                core += Ink(y * width + x);
                m++;
            }
        }

        // The box middle is always inside the image, so m is at least 1.
        var centralInk = core / m;
        // The middle must fall back at least 35% of the way toward the border. Inside 200 and
        // around 100 require a middle of 165 or less.
        return inside - centralInk >= 0.35 * (inside - around);
    }

    /// <summary>A mark's most likely center: weighted centroid in a window around it.</summary>
    /// <returns>
    /// The center IN PIXEL INDEX coordinates.
    /// </returns>
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    private static ValueTuple<double, double> RefineCenter(Component c, byte[] gray, bool[] ink, int[] labels, int width, int height, bool darkInk)
    {
        var pad = 2;
        var x0 = Math.Max(0, c.MinX - pad);
        var x1 = Math.Min(width - 1, c.MaxX + pad);
        var y0 = Math.Max(0, c.MinY - pad);
        var y1 = Math.Min(height - 1, c.MaxY + pad);

        // The background of the window, taken from the pixels that the threshold
        // REJECTED IN THE WHOLE IMAGE.
        double sumB = 0;
        var countB = 0;
        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                var p = y * width + x;
                if (ink[p] || labels[p] != 0) continue;
                sumB += gray[p];
                countB++;
            }
        }
        // With no background pixels in the window, the label centroid is returned, still in
        // pixel-index coordinates.
        if (countB == 0) return (c.CenterX, c.CenterY);

        var background = sumB / countB;

        double maxC = 0;
        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                if (labels[y * width + x] != c.Label) continue;
                var diff = darkInk ? background - gray[y * width + x] : gray[y * width + x] - background;
                maxC = Math.Max(maxC, diff);
            }
        }

        // Only contrast above 15% of the component's peak counts, and by its excess. A peak of 100
        // gives a cut of 15, so a pixel at 40 weighs 25.
        var cut = maxC * BradleyThreshold;
        double sw = 0, sx = 0, sy = 0;
        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                var p = y * width + x;
                // Unlabeled pixels count too, not only the component's own. Anything above the cut
                // near the ring pulls the centroid, while pixels of other components are excluded.
                if (labels[p] != 0 && labels[p] != c.Label) continue; // neighboring mark

                var diff = (darkInk ? background - gray[p] : gray[p] - background) - cut;
                if (diff <= 0) continue;

                sw += diff;
                sx += diff * x;
                sy += diff * y;
            }
        }

        return sw > 0 ? (sx / sw, sy / sw) : (c.CenterX, c.CenterY);
    }

    /// <summary>
    /// A ring's geometry measured from the rings that BUILT the models, so that it
    /// travels with them into the solver. The radius is the medians' own.
    /// </summary>
    private static RingShape RingGeometry(List<Component> rings)
    {
        var outer = rings.Select(c => c.Size).OrderBy(s => s).ElementAt(rings.Count / 2);

        // 2 × π × R × lw on the median useful area, with a small floor against a
        // pathological blur.
        var area = rings.Select(c => (double)c.Count).OrderBy(v => v).ElementAt(rings.Count / 2);
        // An annulus of diameter D and line width lw covers about π·D·lw pixels. An outer size of
        // 20 and a median area of 126 give lw ≈ 2.0, clamped to between 1 and a third of the outer
        // size.
        var lineWidth = Math.Clamp(area / (Math.PI * outer), 1.0, outer / 3.0);

        // Radius of the line's centerline: (20 − 2) / 2 = 9 for the example above.
        return new RingShape((outer - lineWidth) / 2.0, lineWidth, outer);
    }

    /// <summary>
    /// Recovers the marks the match left empty: around each empty cell's predicted
    /// position it searches for the best ring, and takes the ring's annulus centroid when
    /// its score reaches half the median score of the marks already in the grid.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    private static void RecoverByTemplate(ValueTuple<double, double>?[,] grid, GridModel model, float[] weight, int width, int height, RingShape ring, List<ValueTuple<double, double>> points)
    {
        var onRing = RingCircle(ring.Radius);
        var inner = RingCircle(Math.Max(1.0, ring.Radius - ring.LineWidth - 1.5));
        var outer = RingCircle(ring.Radius + ring.LineWidth + 2.0);

        // The score is dimensionless, but ITS FLOOR IS NOT: it is SCALED TO THE GRID'S
        // OWN SCORES, so the recovery asks whether a candidate is WORTH its neighbors.
        var confirmed = grid.Cast<ValueTuple<double, double>?>().Where(p => p.HasValue)
            .Take(60).Select(p => ringScore(p!.Value.Item1, p.Value.Item2)).OrderBy(v => v).ToList();
        if (confirmed.Count == 0) return;
        // The floor is the median score of at most 60 grid marks, taken in row-major order, so its
        // cost does not grow with the grid.
        var floor = confirmed[confirmed.Count / 2];

        for (var i = 0; i < grid.GetLength(0); i++)
        {
            for (var j = 0; j < grid.GetLength(1); j++)
            {
                if (grid[i, j] is not null) continue;

                var predicted = model.Predict(j, i);
                // The search covers a third of the local pitch each way, in half-pixel steps.
                var search = 0.33 * model.LocalPitch(j, i);

                var best = -1.0;
                var cx = predicted.Item1;
                var cy = predicted.Item2;
                for (var dy = -search; dy <= search; dy += 0.5)
                {
                    for (var dx = -search; dx <= search; dx += 0.5)
                    {
                        // A candidate's ring score is its on-ring fraction minus a non-negative
                        // maximum, so it never exceeds the on-ring fraction. When that fraction is
                        // no better than the best score so far, the candidate cannot win, and the
                        // three-circle score is skipped.
                        if (meanWeight(predicted.Item1 + dx, predicted.Item2 + dy, onRing) <= best) continue;

                        var score = ringScore(predicted.Item1 + dx, predicted.Item2 + dy);
                        if (score > best) { best = score; cx = predicted.Item1 + dx; cy = predicted.Item2 + dy; }
                    }
                }

                // A cell is filled only when the best score reaches half the median of its
                // confirmed neighbors. Otherwise it stays empty.
                if (best < 0.5 * floor) continue;

                // The stored position is the annulus centroid, not the half-pixel search step that
                // scored best.
                var (rx, ry) = AnnulusCentroid(cx, cy, weight, width, height, ring);
                grid[i, j] = (rx, ry);
            }
        }

        // A candidate's evidence THAT THERE IS A MARK THERE: the ink found on the ring's
        // 48 samples, less the fuller of the circles inside and outside it.
        double ringScore(double cx, double cy)
        {
            var onRingScore = meanWeight(cx, cy, onRing);
            return onRingScore - Math.Max(meanWeight(cx, cy, inner), meanWeight(cx, cy, outer));
        }

        double meanWeight(double cx, double cy, ValueTuple<double[], double[]> circle)
        {
            var (fx, fy) = circle;
            double sum = 0;
            for (var k = 0; k < 48; k++)
            {
                var x = (int)Math.Floor(cx + fx[k]);
                var y = (int)Math.Floor(cy + fy[k]);
                // A sample counts when it lands on an ink pixel; samples off the image count as
                // empty. The result is a fraction from 0 to 1.
                if (x >= 0 && y >= 0 && x < width && y < height && weight[y * width + x] > 0) sum++;
            }
            return sum / 48.0;
        }
    }

    /// <summary>
    /// Removes from the grid the non-native cells that sit far from the model's
    /// prediction, one per pass, fitting the model again after each removal.
    /// </summary>
    private static GridModel? PruneOffModel(ValueTuple<double, double>?[,] grid, GridModel? model, bool[,] nativeCells)
    {
        var nI = grid.GetLength(0);
        var nJ = grid.GetLength(1);

        // At most one cell per pass, because removing a position changes the model's
        // shape itself; the next pass looks at the refitted model.
        for (var pass = 0; pass < nI * nJ; pass++)
        {
            // Only cells not marked native are candidates for removal; every filled cell feeds the
            // median.
            var outlier = new List<(int I, int J, double D, double L)>();
            for (var i = 0; i < nI; i++)
                for (var j = 0; j < nJ; j++)
                    if (grid[i, j] is { } p && !nativeCells[i, j])
                        outlier.Add((i, j, GridModel.Distance(p, model!.Predict(j, i)), model.LocalPitch(j, i)));
            if (outlier.Count == 0) break;

            var all = new List<double>();
            for (var i = 0; i < nI; i++)
                for (var j = 0; j < nJ; j++)
                    if (grid[i, j] is { } point)
                        all.Add(GridModel.Distance(point, model!.Predict(j, i)));
            // With fewer than eight residuals the median is too thin to judge by.
            if (all.Count < 8) break;

            var median = all.OrderBy(e => e).ElementAt(all.Count / 2);
            // Cells are ranked by residual relative to their local pitch, so a large cell is not
            // penalized for its size.
            var worst = outlier.MaxBy(r => r.D / r.L);
            // A cell is removed only when it is off by more than 0.15 of the local pitch AND by
            // more than four times the median residual. With a pitch of 40 and a median of 1.5,
            // both limits are 6.
            if (worst.D <= BradleyThreshold * worst.L || worst.D <= 4 * median) break;

            grid[worst.I, worst.J] = default;
            // If the refit fails, the previous model is kept.
            model = FitModel(grid) ?? model;
        }

        return model;
    }

    /// <summary>The ring's center refined from the weighted ink of its annulus, three times over.</summary>
    [ExcludeFromCodeCoverage(Justification = "laço por pixel: contar cada pixel na cobertura deixava a suíte ~8x mais lenta")]
    private static ValueTuple<double, double> AnnulusCentroid(double cx, double cy, float[] weight, int width, int height, RingShape ring)
    {
        for (var iteration = 0; iteration < 3; iteration++)
        {
            // The band's half-width is half the line width plus 1.5; a line width of 2 accepts
            // radii within R ± 2.5.
            var band = ring.LineWidth / 2 + 1.5;
            var x0 = (int)Math.Floor(cx - ring.Radius - band);
            var x1 = (int)Math.Ceiling(cx + ring.Radius + band);
            var y0 = (int)Math.Floor(cy - ring.Radius - band);
            var y1 = (int)Math.Ceiling(cy + ring.Radius + band);

            double sumW = 0, sumX = 0, sumY = 0;
            for (var y = Math.Max(0, y0); y <= Math.Min(height - 1, y1); y++)
            {
                for (var x = Math.Max(0, x0); x <= Math.Min(width - 1, x1); x++)
                {
                    var w = weight[y * width + x];
                    if (w <= 0) continue;

                    // Pixel centers are in drawing coordinates, the same frame as cx and cy.
                    var px = x + PixelCenter;
                    var py = y + PixelCenter;
                    var radius = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                    if (Math.Abs(radius - ring.Radius) > band) continue;

                    sumW += w;
                    sumX += w * px;
                    sumY += w * py;
                }
            }

            // When the band holds no ink, the last estimate stands.
            if (sumW <= 0) break;
            var nextX = sumX / sumW;
            cy = sumY / sumW;
            cx = nextX;
        }

        return (cx, cy);
    }

    /// <summary>How many cells of the grid hold a mark.</summary>
    private static int Count(ValueTuple<double, double>?[,] grid)
        => grid.Cast<ValueTuple<double, double>?>().Count(p => p.HasValue);

    /// <summary>Model from the grid as it stands, with holes.</summary>
    private static GridModel? FitModel(ValueTuple<double, double>?[,] grid)
    {
        var nI = grid.GetLength(0);
        var nJ = grid.GetLength(1);

        // Keys are (column, row), so x runs along j and y along i.
        var present = new List<(ValueTuple<double, double> ij, ValueTuple<double, double> point)>();
        for (var i = 0; i < nI; i++)
            for (var j = 0; j < nJ; j++)
                if (grid[i, j] is { } p) present.Add(((j, i), p));

        return GridModel.Fit(present, nJ, nI);
    }


    /// <summary>Fills the holes with the nearest unused points to the model's prediction, within a third of the pitch.</summary>
    private static void FillFromModel(ValueTuple<double, double>?[,] grid, GridModel model, List<ValueTuple<double, double>> points)
    {
        // The points already in the grid are not taken a second time.
        var used = new HashSet<ValueTuple<double, double>>();
        // A point already in the grid is never placed in a second cell.
        foreach (var p in grid) if (p.HasValue) used.Add(p.Value);

        for (var i = 0; i < grid.GetLength(0); i++)
        {
            for (var j = 0; j < grid.GetLength(1); j++)
            {
                if (grid[i, j] is { }) continue;

                var predicted = model.Predict(j, i);
                var radius = 0.33 * model.LocalPitch(j, i);

                ValueTuple<double, double>? best = null;
                // Only points within a third of the local pitch qualify. On an exact tie in
                // distance the later point wins, and cells are filled in row-major order.
                var bestDist = radius;
                foreach (var p in points)
                {
                    var d = GridModel.Distance(p, predicted);
                    if (d <= bestDist && !used.Contains(p)) { bestDist = d; best = p; }
                }

                if (best is not null) { grid[i, j] = best.Value; used.Add(best.Value); }
            }
        }
    }

    /// <summary>
    /// The photographed panel's perspective, from the four corner rings: the grid comes
    /// from the detected centers and the quadrilateral they span.
    /// </summary>
    private static (ValueTuple<double, double>?[,] Grid, double[] H)? CornerHomographyGrid(List<ValueTuple<double, double>> centers, int nI, int nJ)
    {
        // Image y grows downward: top-left has the least x + y, bottom-right the most, top-right
        // the most x − y, bottom-left the least.
        var extreme = (Func<ValueTuple<double, double>, double> x) => centers.OrderBy(x).First();
        var topLeft = extreme(p => p.Item1 + p.Item2);
        var bottomRight = extreme(p => -(p.Item1 + p.Item2));
        var topRight = extreme(p => -(p.Item1 - p.Item2));
        var bottomLeft = extreme(p => p.Item1 - p.Item2);

        // Grid corners are given as (column, row) and matched to the image corners in the same
        // order.
        var h = Homography.From4(
            [(0, 0), (nJ - 1, 0), (nJ - 1, nI - 1), (0, nI - 1)],
            [topLeft, topRight, bottomRight, bottomLeft]);
        if (h is null) return null;

        var grid = Assign(centers, h, nI, nJ);

        // Re-fits the homography to every center ASSIGNED through the first fit.
        var pairs = new List<ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>>>();
        for (var i = 0; i < nI; i++)
            for (var j = 0; j < nJ; j++)
                if (grid[i, j] is { } p)
                    pairs.Add(((j, i), p));
        // The least-squares refit needs at least eight assigned centers; below that, the
        // four-corner fit stands.
        if (pairs.Count >= 8)
        {
            var refined = Homography.FitLeastSquares(pairs);
            if (refined is not null)
            {
                h = refined;
                grid = Assign(centers, h, nI, nJ);
            }
        }

        return (grid, h);
    }

    /// <summary>
    /// Each center to the cell the homography maps it nearest, within a third of a pitch;
    /// of two centers in one cell the closer one wins.
    /// </summary>
    private static ValueTuple<double, double>?[,] Assign(List<ValueTuple<double, double>> centers, double[] h, int nI, int nJ)
    {
        var grid = new ValueTuple<double, double>?[nI, nJ];
        var bestOffset = new double[nI, nJ];
        for (var i = 0; i < nI; i++)
            for (var j = 0; j < nJ; j++)
                bestOffset[i, j] = double.MaxValue;

        foreach (var (x, y) in centers)
        {
            var (u, v) = Homography.Inverse(h, x, y);
            // A center is assigned to the nearest grid node. u = 3.2, v = 4.9 gives column 3, row
            // 5 and an offset of 0.2 cell.
            var col = (int)Math.Round(u);
            var row = (int)Math.Round(v);
            if (row < 0 || row >= nI || col < 0 || col >= nJ) continue;

            var offset = Math.Max(Math.Abs(u - col), Math.Abs(v - row));
            // The offset is the larger of the two axis offsets and must be 0.33 cell or less. Of
            // two centers in one cell the closer wins, and an exact tie keeps the first.
            if (offset > 0.33 || offset >= bestOffset[row, col]) continue;

            bestOffset[row, col] = offset;
            grid[row, col] = (x, y);
        }

        return grid;
    }

    /// <summary>
    /// The orientation read from the marks beside the grid's center; when those do not
    /// settle it, from the marks beyond the grid's four edges.
    /// </summary>
    private static Orientation FindOrientation(List<Component> others, GridModel model, int nI, int nJ, int columns)
    {
        var midI = (nI - 1) / 2.0;
        var midJ = (nJ - 1) / 2.0;
        // The probes always fall midway between two mark rows or columns. For an odd count (nI =
        // 5) the middle 2 is a mark, so the probes step half a cell to 1.5 and 2.5. For an even
        // count (nI = 4) the middle 1.5 is already between marks, so they step a whole cell to 0.5
        // and 2.5.
        var stepI = nI % 2 == 1 ? 0.5 : 1.0;
        var stepJ = nJ % 2 == 1 ? 0.5 : 1.0;

        // The central probes are tight and accept only a full reading; the edge probes reach
        // further and accept a partial one.
        var central = FindOrientationAt(others, model, nI, nJ, columns, 0.3, false,
            [(midJ, midI - stepI), (midJ + stepJ, midI), (midJ, midI + stepI), (midJ - stepJ, midI)]);
        if (central.FromMarks) return central;

        return FindOrientationAt(others, model, nI, nJ, columns, 0.6, true,
            [(midJ, -1.0), (nJ, midI), (midJ, nI), (-1.0, midI)]);
    }

    /// <summary>
    /// Counts the marks near each of the four probes (grid coordinates, one per side) and
    /// reads the sides from the counts: one mark on +x, two on +y.
    /// </summary>
    private static Orientation FindOrientationAt(List<Component> others, GridModel model, int nI, int nJ, int columns,
        double radiusInPitches, bool allowPartial, ValueTuple<double, double>[] probes)
    {
        var counts = new int[4];
        for (var side = 0; side < 4; side++)
        {
            var (x, y) = probes[side];
            var at = model.Predict(x, y);
            // For probes outside the grid (at −1 or n), the pitch is read from the nearest cell
            // inside it.
            var pitch = model.LocalPitch(Math.Clamp(x, 0.0, nJ - 2), Math.Clamp(y, 0.0, nI - 2));
            var radius = radiusInPitches * pitch;
            // Only components smaller than a pitch count, measured from their centroid in drawing
            // coordinates.
            counts[side] = others.Count(c =>
                Math.Max(c.BoxW, c.BoxH) < pitch &&
                GridModel.Distance((c.CenterX + PixelCenter, c.CenterY + PixelCenter), at) < radius);
        }

        var assumed = Orientation.Assumed(nJ, columns);
        // A reading whose x extent disagrees with the pattern's column count is replaced by the
        // assumed arrangement.
        Orientation Checked(Orientation read) => read.Fits(nI, nJ, columns) ? read : assumed;

        var single = Array.FindIndex(counts, k => k == 1);
        var pair = Array.FindIndex(counts, k => k == 2);
        var twoSides = counts.Count(k => k > 0) == 2;

        // A full reading needs exactly two occupied probes, one holding a single mark and one
        // holding a pair, on adjacent sides (their indices add to an odd number). With the single
        // on side 1, a pair on side 0 equals (1 + 3) % 4 and reads unmirrored; a pair on side 2
        // reads mirrored.
        if (single >= 0 && pair >= 0 && twoSides && (single + pair) % 2 == 1)
        {
            var mirrored = pair != (single + 3) % 4;
            return Checked(new Orientation(single, pair, mirrored, true));
        }

        if (!allowPartial) return assumed;

        // A pair alone fixes +y; +x is taken on the next side, (pair + 1) % 4.
        if (counts.Count(k => k == 2) == 1 && counts.Count(k => k > 0) == 1)
            return Checked(new Orientation((pair + 1) % 4, pair, false, true));

        // A single alone fixes +x; +y is taken on the preceding side, (single + 3) % 4.
        if (counts.Count(k => k == 1) == 1 && counts.Count(k => k > 0) == 1)
            return Checked(new Orientation(single, (single + 3) % 4, false, true));

        return assumed;
    }

    /// <summary>A connected component of ink, with its contrast-weighted sums and bounding box.</summary>
    internal sealed class Component
    {
        public int Label;
        public int Count;
        public double SumW;
        public double SumWX;
        public double SumWY;
        /// <summary>
        /// The extremes start inverted so the first pixel sets them.
        /// </summary>
        public int MinX = int.MaxValue;
        public int MinY = int.MaxValue;
        public int MaxX = int.MinValue;
        public int MaxY = int.MinValue;

        /// <summary>
        /// Every member pixel has a weight above MinContrast, so SumW is positive. The centroid is
        /// in pixel-index coordinates.
        /// </summary>
        public double CenterX => SumWX / SumW;
        public double CenterY => SumWY / SumW;
        public int BoxW => MaxX - MinX + 1;
        public int BoxH => MaxY - MinY + 1;
        public double Size => (BoxW + BoxH) / 2.0;
    }

    private sealed record PreparedShape(
        CalibrationPattern Pattern, int Width, int Height, float[] Weight, RingShape Ring,
        List<Component> Others, double RingRadius, List<(double X, double Y)> Points,
        int NI, int NJ, (double X, double Y)?[,] Grid, GridModel Model, (int I, int J) Extent,
        int NativeCount);

    /// <summary>
    /// A ring's measured geometry — read off by the same rules that build the marked points.
    /// </summary>
    private readonly record struct RingShape(double Radius, double LineWidth, double OuterDiameter);

    /// <summary>Which side of the grid the frame's edges lie, and whether the drawing is mirrored.</summary>
    private readonly record struct Orientation(int PlusXSide, int PlusYSide, bool Mirrored, bool FromMarks)
    {
        /// <summary>Cell of the pattern (row, column) of the point (i, j).</summary>
        public (int Row, int Col) ToPattern(int i, int j, int nI, int nJ, int rows)
        {
            // Sides count 0 = toward row 0, 1 = toward the last column, 2 = toward the last row, 3
            // = toward column 0.
            var u = Along(PlusXSide, i, j, nI, nJ);
            var v = Along(PlusYSide, i, j, nI, nJ);
            // Pattern rows run against +y: with 5 rows, v = 0 is row 4.
            return (rows - 1 - v, u);
        }

        /// <summary>Whether the grid's sides fit the rectangle the frame spans — a transposed frame's aspect is its own signature.</summary>
        public bool Fits(int nI, int nJ, int columns) => (PlusXSide % 2 == 1 ? nJ : nI) == columns;

        /// <summary>The arrangement assumed when no mark reads it.</summary>
        public static Orientation Assumed(int nJ, int columns)
            => nJ == columns ? new Orientation(1, 0, false, false) : new Orientation(0, 3, false, false);

        /// <summary>
        /// Each side's coordinate grows toward that side.
        /// </summary>
        private static int Along(int side, int i, int j, int nI, int nJ) => side switch
        {
            0 => nI - 1 - i,
            1 => j,
            2 => i,
            _ => nJ - 1 - j
        };
    }

    /// <summary>
    /// A ring's 48 sample offsets around its center, x and y, so one trigonometry table
    /// is shared by every candidate.
    /// </summary>
    internal static (double[] Cos, double[] Sin) RingCircle(double radius)
    {
        // The tuple returns cos first; callers read it as x offsets, then y. The 48 samples sit
        // 7.5 degrees apart.
        var sin = new double[48];
        var cos = new double[48];
        for (var k = 0; k < 48; k++)
        {
            var angle = 2 * Math.PI * k / 48;
            sin[k] = radius * Math.Sin(angle);
            cos[k] = radius * Math.Cos(angle);
        }
        return (cos, sin);
    }
}
