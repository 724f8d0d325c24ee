/*
 * Describes the accepted size of an object in millimetres and judges measured objects against it.
 * The size is given either as a target size with a minimum similarity, or as min/max bounds for
 * each side. Width and height are treated without regard to orientation: the long/short bounds and
 * reference dimensions take the larger and smaller values, and Evaluate sorts the measured sides
 * the same way. IsConfigured gates Evaluate, EquivalentSimilarityThreshold and
 * TryGetAreaBoundsMm2.
 */
using System;
using System.Linq;

namespace DorleLix.Modules.Shared.Services.Conveyor;

public sealed class ObjectTemplateSizeCriteria
{
    /// <summary>
    /// The constructor is private so that the mode always matches the fields that are filled in.
    /// Instances come from BySimilarity, ByRange or From, and the fields of the other mode stay at
    /// zero.
    /// </summary>
    private ObjectTemplateSizeCriteria(
        TemplateSizeMode mode,
        double targetWidthMm,
        double targetHeightMm,
        double similarityThreshold,
        double minWidthMm,
        double maxWidthMm,
        double minHeightMm,
        double maxHeightMm)
    {
        Mode = mode;
        TargetWidthMm = targetWidthMm;
        TargetHeightMm = targetHeightMm;
        SimilarityThreshold = similarityThreshold;
        MinWidthMm = minWidthMm;
        MaxWidthMm = maxWidthMm;
        MinHeightMm = minHeightMm;
        MaxHeightMm = maxHeightMm;
    }

    public TemplateSizeMode Mode { get; }
    public double TargetWidthMm { get; }
    public double TargetHeightMm { get; }
    public double SimilarityThreshold { get; }
    public double MinWidthMm { get; }
    public double MaxWidthMm { get; }
    public double MinHeightMm { get; }
    public double MaxHeightMm { get; }

    public static ObjectTemplateSizeCriteria BySimilarity(
        double targetWidthMm,
        double targetHeightMm,
        double similarityThreshold)
    {
        return new ObjectTemplateSizeCriteria(
            TemplateSizeMode.Similarity,
            targetWidthMm,
            targetHeightMm,
            similarityThreshold,
            0, 0, 0, 0);
    }

    public static ObjectTemplateSizeCriteria ByRange(
        double minWidthMm,
        double maxWidthMm,
        double minHeightMm,
        double maxHeightMm)
    {
        return new ObjectTemplateSizeCriteria(
            TemplateSizeMode.Range,
            0, 0, 0,
            minWidthMm,
            maxWidthMm,
            minHeightMm,
            maxHeightMm);
    }

    public static ObjectTemplateSizeCriteria From(ObjectTemplate template)
    {
        // Any SizeMode other than Range is read as similarity.
        return template.SizeMode == TemplateSizeMode.Range
            ? ByRange(
                template.MinWidthMm,
                template.MaxWidthMm,
                template.MinHeightMm,
                template.MaxHeightMm)
            : BySimilarity(
                template.TargetWidthMm,
                template.TargetHeightMm,
                template.SimilarityThreshold);
    }

    /// <summary>
    /// The long/short bounds ignore which axis was declared. With MinWidth 30 and MinHeight 10,
    /// MinLong is 30 and MinShort is 10. The max bounds are paired the same way.
    /// </summary>
    public double MinLongMm => Math.Max(MinWidthMm, MinHeightMm);
    public double MinShortMm => Math.Min(MinWidthMm, MinHeightMm);
    public double MaxLongMm => Math.Max(MaxWidthMm, MaxHeightMm);
    public double MaxShortMm => Math.Min(MaxWidthMm, MaxHeightMm);

    /// <summary>
    /// Range mode needs positive minimums, with no max below its min on either axis. Similarity
    /// mode needs positive target sides and a threshold within 0..1.
    /// </summary>
    public bool IsConfigured => Mode == TemplateSizeMode.Range
        ? MinWidthMm > 0 && MaxWidthMm >= MinWidthMm && MinHeightMm > 0 && MaxHeightMm >= MinHeightMm
        : TargetWidthMm > 0 && TargetHeightMm > 0 && SimilarityThreshold >= 0 && SimilarityThreshold <= 1;

    public TemplateSizeEvaluation Evaluate(double longSideMm, double shortSideMm)
    {
        if (!IsConfigured)
            return TemplateSizeEvaluation.NotConfigured;

        // Zero or negative sides give a failed result with similarity 0, without calling the
        // similarity calculation.
        if (longSideMm <= 0 || shortSideMm <= 0)
            return new TemplateSizeEvaluation(false, 0, "Sem medida válida.");

        // The similarity score is computed in both modes and included in every result, though only
        // similarity mode uses it to decide.
        var normalized = ObjectSizeCalculator.CalculateSimilarity(
            Math.Max(longSideMm, shortSideMm),
            Math.Min(longSideMm, shortSideMm),
            ReferenceLongMm,
            ReferenceShortMm);

        // Sides are sorted so that a part measured rotated, for example 20×50, is compared as long
        // side 50 and short side 20.
        var longest = Math.Max(longSideMm, shortSideMm);
        shortSideMm = Math.Min(longSideMm, shortSideMm);
        longSideMm = longest;

        if (Mode == TemplateSizeMode.Similarity)
        {
            return normalized >= SimilarityThreshold
                ? new TemplateSizeEvaluation(true, normalized, "Dentro do template.")
                : new TemplateSizeEvaluation(false, normalized, $"Semelhança {Percent(normalized)} < {Percent(SimilarityThreshold)}.");
        }

        // The long side is checked first, then the short side, and the first bound that fails is
        // the reason reported.
        if (longSideMm < MinLongMm)
            return new TemplateSizeEvaluation(false, normalized, $"Maior lado {Mm(longSideMm)} < mínimo {Mm(MinLongMm)}.");
        if (longSideMm > MaxLongMm)
            return new TemplateSizeEvaluation(false, normalized, $"Maior lado {Mm(longSideMm)} > máximo {Mm(MaxLongMm)}.");
        if (shortSideMm < MinShortMm)
            return new TemplateSizeEvaluation(false, normalized, $"Menor lado {Mm(shortSideMm)} < mínimo {Mm(MinShortMm)}.");
        if (shortSideMm > MaxShortMm)
            return new TemplateSizeEvaluation(false, normalized, $"Menor lado {Mm(shortSideMm)} > máximo {Mm(MaxShortMm)}.");

        return new TemplateSizeEvaluation(true, normalized, "Dentro do template.");
    }

    /// <summary>
    /// In range mode the reference is the midpoint of the bounds, so a long side of 30..50 gives
    /// 40. In similarity mode it is the larger target side.
    /// </summary>
    public double ReferenceLongMm => Mode == TemplateSizeMode.Range
        ? (MinLongMm + MaxLongMm) / 2.0
        : Math.Max(TargetWidthMm, TargetHeightMm);

    public double ReferenceShortMm => Mode == TemplateSizeMode.Range
        ? (MinShortMm + MaxShortMm) / 2.0
        : Math.Min(TargetWidthMm, TargetHeightMm);

    public double EquivalentSimilarityThreshold
    {
        get
        {
            if (Mode == TemplateSizeMode.Similarity)
                return SimilarityThreshold;

            if (!IsConfigured)
                return 0;

            // Fallback only. Real acceptance is based on declared axis bounds.
            var worst = 1.0;
            // Scores the four corners of the allowed range (min/max long by min/max short) against
            // the midpoint reference and keeps the lowest. Starting from 1.0 means the result
            // never exceeds 1.
            foreach (var longSample in new[] { MinLongMm, MaxLongMm })
            {
                foreach (var shortSample in new[] { MinShortMm, MaxShortMm })
                {
                    var sample = ObjectSizeCalculator.CalculateSimilarity(
                        longSample, shortSample,
                        ReferenceLongMm, ReferenceShortMm);
                    if (sample < worst)
                        worst = sample;
                }
            }

            return Math.Clamp(worst, 0, 1);
        }
    }

    /// <summary>
    /// Multiplicador aplicado à área conforme a forma esperada.
    /// </summary>
    public static double ContourAreaFactor(string expectedShape) => expectedShape switch
    {
        "circle" or "circle_hough" => Math.PI / 4.0,
        "triangle" => 0.5,
        _ => 1.0
    };

    /// <summary>
    /// Calcula os limites esperados de área (em mm²). Faixa real (min/max) tem prioridade;
    /// para template de similaridade usa um intervalo amplo derivado da área do alvo.
    /// </summary>
    public bool TryGetAreaBoundsMm2(out double minAreaMm2, out double maxAreaMm2)
    {
        // Both outputs are zeroed first, so callers get 0 on every false return.
        minAreaMm2 = 0;
        maxAreaMm2 = 0;

        if (!IsConfigured)
            return false;

        if (Mode == TemplateSizeMode.Range)
        {
            // The range bounds multiply the sorted sides, so long 30..50 with short 10..20 gives
            // 300..1000 mm².
            minAreaMm2 = MinLongMm * MinShortMm;
            maxAreaMm2 = MaxLongMm * MaxShortMm;
            return maxAreaMm2 > 0;
        }

        var targetArea = TargetWidthMm * TargetHeightMm;
        if (targetArea <= 0)
            return false;

        // Similarity mode has no side bounds, so a wide window of 0.2 to 4 times the target area
        // is used. A 10×20 target (200 mm²) gives 40..800 mm².
        minAreaMm2 = targetArea * 0.2;
        maxAreaMm2 = targetArea * 4.0;
        return true;
    }

    public string DescribeBounds()
    {
        return Mode == TemplateSizeMode.Range
            ? $"Faixa: {Mm(MinLongMm)} a {Mm(MaxLongMm)} (maior lado) · {Mm(MinShortMm)} a {Mm(MaxShortMm)} (menor lado)"
            : $"Alvo: {Mm(ReferenceLongMm)} x {Mm(ReferenceShortMm)} · semelhança mínima {Percent(SimilarityThreshold)}";
    }

    /// <summary>
    /// Both helpers format with the current culture, so the decimal separator can vary. P0 shows
    /// 0.85 as 85 percent with no decimals.
    /// </summary>
    private static string Mm(double value) => value.ToString("F1") + " mm";
    private static string Percent(double value) => value.ToString("P0");
}
