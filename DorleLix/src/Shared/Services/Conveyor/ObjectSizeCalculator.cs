/*
 * Scores how closely a detected object's size matches a template size, from 0 to 1. It does this
 * by comparing sides and area as min/max ratios, regardless of orientation.
 */
namespace DorleLix.Modules.Shared.Services.Conveyor;

public static class ObjectSizeCalculator
{
    public static double CalculateSimilarity(
        double detectedWidthMm,
        double detectedHeightMm,
        double templateWidthMm,
        double templateHeightMm)
    {
        // Any non-positive dimension gives a score of 0.
        if (detectedWidthMm <= 0 || detectedHeightMm <= 0 || templateWidthMm <= 0 || templateHeightMm <= 0)
            return 0;

        // Sorting the sides makes 20x40 match a 40x20 template exactly.
        var detectedLarger = Math.Max(detectedWidthMm, detectedHeightMm);
        var detectedShorter = Math.Min(detectedWidthMm, detectedHeightMm);
        var templateLarger = Math.Max(templateWidthMm, templateHeightMm);
        var templateShorter = Math.Min(templateWidthMm, templateHeightMm);

        var largerScore = CalculateRatio(detectedLarger, templateLarger);
        var shorterScore = CalculateRatio(detectedShorter, templateShorter);
        var areaScore = CalculateRatio(detectedWidthMm * detectedHeightMm, templateWidthMm * templateHeightMm);

        // For 40x20 against 50x25, the larger-side score is 0.8, the shorter-side score is 0.8 and
        // the area score is 800/1250 = 0.64, giving a mean of about 0.747.
        return (largerScore + shorterScore + areaScore) / 3d;
    }

    public static double CalculateRatio(double a, double b)
    {
        if (a <= 0 || b <= 0) return 0;
        // The ratio is symmetric and equals 1 only when the values match.
        return Math.Min(a, b) / Math.Max(a, b);
    }

    public static double Distance((double X, double Y) a, (double X, double Y) b)
    {
        var deltaX = a.X - b.X;
        var deltaY = a.Y - b.Y;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }
}
