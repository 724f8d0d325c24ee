using DorleLix.Modules.Shared.Services.Camera;
using CameraDLL.Models;

namespace DorleLix.Modules.Shared.Services.Conveyor;

/// <summary>
/// Decides whether a tracked object may be accepted as a conveyor-marking target. Unified pipeline:
/// if any template-fit criterion (size criteria, or legacy similarity threshold) is
/// configured the object must pass that; otherwise falls back to the legacy min-WxH check; with
/// neither active the object is accepted. Sizing uses the fitted bounding points
/// (BoundingBox) — never the mask area.
/// </summary>
public sealed class ConveyorObjectValidator : IObjectValidator
{
    private readonly double _minWidthMm;
    private readonly double _minHeightMm;
    private readonly Func<CalibrationInfo?> _getCalibrationInfo;
    private readonly Func<PointCoordinates, PointCoordinates?> _getRealCoordinate;
    private readonly double? _templateWidthMm;
    private readonly double? _templateHeightMm;
    private readonly float? _templateSimilarityThreshold;
    private readonly ObjectTemplateSizeCriteria? _sizeCriteria;

    public ConveyorObjectValidator(
        double minWidthMm,
        double minHeightMm,
        Func<CalibrationInfo?> getCalibrationInfo,
        Func<PointCoordinates, PointCoordinates?> getRealCoordinate,
        double? templateWidthMm = null,
        double? templateHeightMm = null,
        float? templateSimilarityThreshold = null,
        ObjectTemplateSizeCriteria? sizeCriteria = null)
    {
        _minWidthMm = minWidthMm;
        _minHeightMm = minHeightMm;
        _getCalibrationInfo = getCalibrationInfo;
        _getRealCoordinate = getRealCoordinate;
        _templateWidthMm = templateWidthMm;
        _templateHeightMm = templateHeightMm;
        _templateSimilarityThreshold = templateSimilarityThreshold;
        // Inactive criteria collapse to null so HasTemplateCriteria returns false
        // and the validator falls back to its legacy branches on inactive configs.
        _sizeCriteria = sizeCriteria is { IsConfigured: true } ? sizeCriteria : null;
    }

    /// <summary>
    /// Objects without a UniqueId are rejected, since marked objects are tracked by id.
    /// </summary>
    public bool IsValid(TrackedObject obj, IReadOnlyCollection<int> markedIds)
    {
        // 1. Must have id, not already marked
        if (!obj.UniqueId.HasValue || markedIds.Contains(obj.UniqueId.Value))
            return false;

        // 2. Unified pipeline: when any template criterion is configured, those
        //    drive validation and the legacy min-WxH gate is skipped. The size-criteria
        //    predicate supersedes the legacy (templateWidthMm, templateHeightMm,
        //    templateSimilarityThreshold) triple when present.
        if (HasTemplateCriteria())
            return IsValidTemplateMatch(obj);

        // Template path inactive → fall back to legacy min-WxH validation.
        // If no minimum size is required, accept anything.
        if (_minWidthMm <= 0 && _minHeightMm <= 0)
            return true;

        // A null size means no calibration or unmappable points. When a minimum is required this
        // rejects the object rather than accepting it.
        var sizeMm = ComputeObjectSizeMm(obj);
        if (sizeMm == null)
            return false;

        if (_minWidthMm > 0 || _minHeightMm > 0)
        {
            var (longSide, shortSide) = sizeMm.Value;
            // Minimums are compared regardless of orientation. With min 30 x 50, an object
            // measuring 52 x 31 passes (52 >= 50, 31 >= 30) whichever way it lies on the belt.
            var requiredLong = Math.Max(_minWidthMm, _minHeightMm);
            var requiredShort = Math.Min(_minWidthMm, _minHeightMm);

            if (longSide < requiredLong || shortSide < requiredShort)
                return false;
        }

        return true;
    }

    private bool HasTemplateCriteria()
    {
        if (_sizeCriteria != null) return true;

        // The legacy triple is active only when both template sizes are positive and the threshold
        // lies in [0, 1]. Otherwise validation falls back to the min-WxH check.
        return _templateWidthMm is { } w && w > 0
            && _templateHeightMm is { } h && h > 0
            && _templateSimilarityThreshold is { } t
            && t is >= 0 and <= 1;
    }

    /// <summary>
    /// Unified template-fit validation: consults the pre-computed
    /// <see cref="ObjectTemplateSizeCriteria"/> when supplied — verdict from the
    /// criteria object wins, including rejection. Otherwise falls back to the legacy
    /// template-match + similarity-threshold combination.
    /// </summary>
    private bool IsValidTemplateMatch(TrackedObject obj)
    {
        if (_sizeCriteria != null)
        {
            var sizeMm = ComputeObjectSizeMm(obj);
            if (sizeMm == null) return false;
            var (longSide, shortSide) = sizeMm.Value;
            // Evaluate receives the long side first, then the short side.
            return _sizeCriteria.Evaluate(Math.Max(longSide, shortSide), Math.Min(longSide, shortSide)).Passes;
        }

        // Legacy path: requires the tracker to have set TemplateMatch=true.
        if (obj.TemplateMatch != true)
            return false;

        // Similarity is optional: when it is not computed, the fit pass alone is the
        // acceptance signal.
        if (obj.TemplateSimilarity is null)
            return true;

        // The threshold is non-null here because this path is reached only when
        // HasTemplateCriteria accepted the legacy triple.
        return obj.TemplateSimilarity.Value >= _templateSimilarityThreshold!.Value;
    }

    /// <summary>
    /// Missing calibration, a missing bounding box or fewer than three usable vertices counts as
    /// inside. Any point that cannot be mapped to mm counts as outside.
    /// </summary>
    private bool IsObjectInsideCalibrationArea(TrackedObject obj)
    {
        var calibration = _getCalibrationInfo();
        if (calibration?.IsCalibrated != true)
            return true; // no calibration area → nothing to check

        var boundingPoints = calibration.BoundingBox?.Mm;
        if (boundingPoints == null) return true;

        var polygonMm = boundingPoints
            .Where(p => p.X.HasValue && p.Y.HasValue)
            .Select(p => (X: p.X!.Value, Y: p.Y!.Value))
            .ToList();

        if (polygonMm.Count < 3)
            return true;

        // 1. Centroid
        var centroidMm = _getRealCoordinate(new PointCoordinates
        {
            X = obj.Centroid.X,
            Y = obj.Centroid.Y
        });
        if (centroidMm?.X == null || centroidMm.Y == null)
            return false;

        if (!IsPointInPolygon(centroidMm.X.Value, centroidMm.Y.Value, polygonMm))
            return false;

        // 2. Bounding-box corners
        if (obj.BoundingBox != null)
        {
            // Every corner must lie inside the area, not just the centroid.
            foreach (var corner in obj.BoundingBox)
            {
                var cornerMm = _getRealCoordinate(new PointCoordinates { X = corner.X, Y = corner.Y });
                if (cornerMm?.X == null || cornerMm.Y == null)
                    return false;

                if (!IsPointInPolygon(cornerMm.X.Value, cornerMm.Y.Value, polygonMm))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Object size in mm from the first four bounding points. Returns (length, width)
    /// with length the longer side; null when there are too few points, no usable calibration, or
    /// any point cannot be mapped.
    /// </summary>
    private (double Length, double Width)? ComputeObjectSizeMm(TrackedObject obj)
    {
        if (obj.BoundingBox == null || obj.BoundingBox.Count < 4)
            return null;

        var calibration = _getCalibrationInfo();
        if (calibration?.IsCalibrated != true)
            return null;

        var pointsMm = new List<(double x, double y)>();
        // Only the first four points count. A single point that is missing or cannot be mapped
        // makes the whole size null.
        foreach (var point in obj.BoundingBox.Take(4))
        {
            if (point?.X == null || point.Y == null)
                return null;

            var mmCoord = _getRealCoordinate(new PointCoordinates { X = point.X, Y = point.Y });
            if (mmCoord?.X == null || mmCoord.Y == null)
                return null;

            pointsMm.Add((mmCoord.X.Value, mmCoord.Y.Value));
        }

        if (pointsMm.Count < 4)
            return null;

        // Opposite sides are averaged, which assumes the first four points run in order around the
        // box. Example: (0,0),(40,0),(40,20),(0,20) gives side1 = (40+40)/2 = 40 and side2 =
        // (20+20)/2 = 20, returning (40, 20).
        var side1 = (ObjectSizeCalculator.Distance(pointsMm[0], pointsMm[1])
                     + ObjectSizeCalculator.Distance(pointsMm[2], pointsMm[3])) / 2.0;
        var side2 = (ObjectSizeCalculator.Distance(pointsMm[1], pointsMm[2])
                     + ObjectSizeCalculator.Distance(pointsMm[3], pointsMm[0])) / 2.0;

        return (Math.Max(side1, side2), Math.Min(side1, side2));
    }

    /// <summary>Ray-casting point-in-polygon. Coordinates are in millimeter (real-world).</summary>
    private static bool IsPointInPolygon(double px, double py, List<(double x, double y)> polygon)
    {
        var inside = false;
        var n = polygon.Count;
        // j starts at the last vertex so the closing edge from last back to first is also tested.
        var j = n - 1;

        for (int i = 0; i < n; i++)
        {
            var (xi, yi) = polygon[i];
            var (xj, yj) = polygon[j];

            // Half-open crossing test: an edge counts only when py lies between its endpoints' Y
            // values. Horizontal edges therefore never reach the division, so yj - yi is never
            // zero.
            if (((yi > py) != (yj > py)) && (px < (xj - xi) * (py - yi) / (yj - yi) + xi))
                inside = !inside;

            j = i;
        }

        return inside;
    }
}
