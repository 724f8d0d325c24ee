/*
 * Turns a list of parsed toolpath points into Avalonia vector geometry for a G-code preview,
 * treating each pair of consecutive points as a segment that takes its mode and layer from the
 * later point. Build optionally inserts extra start points and measures padded drawing bounds and
 * raw data bounds. For each visible layer it then emits up to two geometries, one for Corte and
 * Contorno and one for Preenchimento with an estimated line spacing, plus one travel geometry for
 * None moves. The settings' Draw flags choose which modes count.
 */
using Avalonia.Media;
using Avalonia;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Features.Gcode;

public static class GCodeVectorPreview
{
    public static GCodeVectorPreviewResult Build(
        IReadOnlyList<PreviewLine> previewLines,
        GCodeVectorPreviewSettings? settings = null
    )
    {
        settings ??= new();
        // This runs first because bounds, layer ids and geometry all read the expanded list.
        var renderedPreviewLines = settings.IncludeVisibleSegmentStartPoints
            ? IncludeVisibleSegmentStartPoints(previewLines)
            : previewLines.ToList();
        var (minX, minY, maxX, maxY) = CalculateBounds(renderedPreviewLines, settings);
        var (dataMinX, dataMinY, dataMaxX, dataMaxY) = CalculateDataBounds(
            renderedPreviewLines,
            settings
        );
        var layerIds = ResolveVisibleLayerIds(renderedPreviewLines, settings);
        var layerSegments = new List<GCodeVectorPreviewLayerSegment>();

        foreach (var layerId in layerIds)
        {
            var laserGeometry = BuildGeometry(renderedPreviewLines, layerId, settings, false);
            if (laserGeometry is not null)
                layerSegments.Add(
                    new GCodeVectorPreviewLayerSegment
                    {
                        LayerId = layerId,
                        Geometry = laserGeometry,
                    }
                );

            // Fill segments of a layer stay apart from its cut and contour segments and carry
            // their own spacing. A layer with neither kind adds nothing.
            var fillGeometry = BuildGeometry(renderedPreviewLines, layerId, settings, true);
            if (fillGeometry is not null)
                layerSegments.Add(
                    new GCodeVectorPreviewLayerSegment
                    {
                        LayerId = layerId,
                        Geometry = fillGeometry,
                        FillLineSpacingMm = ResolveFillLineSpacingMm(renderedPreviewLines, layerId),
                    }
                );
        }

        // Width and height use the padded bounds with a floor of 1 each, so a single point still
        // gives a 1 by 1 drawing.
        return new GCodeVectorPreviewResult
        {
            LayerSegments = layerSegments,
            TravelGeometry = BuildTravelGeometry(renderedPreviewLines),
            DrawingWidthMm = Math.Max(maxX - minX, 1f),
            DrawingHeightMm = Math.Max(maxY - minY, 1f),
            DataMinX = dataMinX,
            DataMaxX = dataMaxX,
            DataMinY = dataMinY,
            DataMaxY = dataMaxY,
        };
    }

    public static GCodeVectorPreviewResult Build(
        string gcodeContent,
        GCodeParser? parser = null,
        GCodeVectorPreviewSettings? settings = null
    )
    {
        parser ??= new();
        return Build(parser.Parse(gcodeContent), settings);
    }

    internal static List<string> ResolveVisibleLayerIds(
        IReadOnlyList<PreviewLine> previewLines,
        GCodeVectorPreviewSettings settings
    )
    {
        // Only enabled Corte, Contorno or Preenchimento points with a non-empty LayerId count, in
        // order of first appearance. Segments ending on an empty LayerId are therefore never drawn
        // as layer geometry.
        return previewLines
            .Where(p => IsVisibleLaserMode(p.mode) && ShouldIncludeInPreviewBounds(p.mode, settings))
            .Select(p => p.LayerId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Estimates the spacing between parallel fill lines of one layer as the median perpendicular
    /// distance between successive parallel fill segments.
    /// </summary>
    internal static float? ResolveFillLineSpacingMm(
        IReadOnlyList<PreviewLine> previewLines,
        string layerId
    )
    {
        List<double> spacings = [];
        bool hasReference = false;
        double referenceX = 0;
        double referenceY = 0;
        double directionX = 0;
        double directionY = 0;

        for (int i = 0; i < previewLines.Count - 1; i++)
        {
            var start = previewLines[i];
            var end = previewLines[i + 1];

            // Only the end point must be Preenchimento in this layer; the Draw flags are not
            // consulted here.
            if (
                end.mode != GcodeMode.Preenchimento
                || !string.Equals(end.LayerId, layerId, StringComparison.Ordinal)
            )
                continue;

            double dx = end.posX - start.posX;
            double dy = end.posY - start.posY;
            var length = Math.Sqrt((dx * dx) + (dy * dy));
            // Near-zero segments are skipped without moving the reference.
            if (length < 0.001)
                continue;

            dx /= length;
            dy /= length;

            // The cross product of unit directions is the sine of the angle between them, so lines
            // within about 1.15 degrees count as parallel. Opposite directions, as in
            // back-and-forth fill, count too.
            if (hasReference && Math.Abs((directionX * dy) - (directionY * dx)) < 0.02)
            {
                // This is the perpendicular distance of this start point from the reference line.
                // After (0,0)->(10,0), the line (10,0.1)->(0,0.1) gives |1*(0.1-0) - 0*(10-0)| =
                // 0.1.
                var distance = Math.Abs(
                    (directionX * (start.posY - referenceY))
                        - (directionY * (start.posX - referenceX))
                );
                if (distance > 0.001)
                    spacings.Add(distance);
            }

            // Each counted fill segment becomes the new reference, whether or not it was parallel.
            hasReference = true;
            referenceX = start.posX;
            referenceY = start.posY;
            directionX = dx;
            directionY = dy;
        }

        if (spacings.Count == 0)
            return null;

        spacings.Sort();
        // Index Count/2 of the sorted list takes the upper middle value for an even count: 0.1,
        // 0.1, 0.2, 0.5 give 0.2.
        return (float)spacings[spacings.Count / 2];
    }

    /// <summary>
    /// Draws each matching segment as its own unfilled open two-point figure. Passing fill true
    /// selects Preenchimento segments; false selects all other enabled modes.
    /// </summary>
    private static Geometry? BuildGeometry(
        IReadOnlyList<PreviewLine> previewLines,
        string layerId,
        GCodeVectorPreviewSettings settings,
        bool fill
    )
    {
        if (previewLines.Count < 2)
            return null;

        var geometry = new StreamGeometry();
        var hasGeometry = false;
        using (var context = geometry.Open())
        {
            for (int i = 0; i < previewLines.Count - 1; i++)
            {
                var a = previewLines[i];
                var b = previewLines[i + 1];
                // Layer, Draw flag and fill kind are all read from the end point.
                if (
                    !string.Equals(b.LayerId, layerId, StringComparison.Ordinal)
                    || !ShouldIncludeInPreviewBounds(b.mode, settings)
                    || (b.mode == GcodeMode.Preenchimento) != fill
                )
                    continue;

                // Zero-length segments, such as those ending on inserted start points, add no
                // figure.
                if (
                    Math.Abs(a.posX - b.posX) < 0.0001f
                    && Math.Abs(a.posY - b.posY) < 0.0001f
                )
                    continue;

                context.BeginFigure(new Point(a.posX, a.posY), false);
                context.LineTo(new Point(b.posX, b.posY));
                context.EndFigure(false);
                hasGeometry = true;
            }
        }

        // Returning null rather than an empty geometry lets Build skip the layer segment.
        return hasGeometry ? geometry : null;
    }

    /// <summary>
    /// DrawMovement is not checked here, so travel geometry comes from every None move; the method
    /// returns null when there are none.
    /// </summary>
    private static Geometry? BuildTravelGeometry(
        IReadOnlyList<PreviewLine> previewLines
    )
    {
        var travelSegments = ResolveTravelSegments(previewLines);
        if (travelSegments.Count == 0)
            return null;

        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        foreach (var (start, end) in travelSegments)
        {
            context.BeginFigure(new Point(start.posX, start.posY), false);
            context.LineTo(new Point(end.posX, end.posY));
            context.EndFigure(false);
        }
        return geometry;
    }

    internal static List<(PreviewLine Start, PreviewLine End)> ResolveTravelSegments(
        IReadOnlyList<PreviewLine> previewLines
    )
    {
        var travelSegments = new List<(PreviewLine Start, PreviewLine End)>();
        for (int i = 0; i < previewLines.Count - 1; i++)
        {
            var start = previewLines[i];
            var end = previewLines[i + 1];
            // A travel is any segment ending on a None point, whatever the start point's mode.
            if (end.mode != GcodeMode.None)
                continue;

            if (
                Math.Abs(start.posX - end.posX) < 0.0001f
                && Math.Abs(start.posY - end.posY) < 0.0001f
            )
                continue;

            travelSegments.Add((start, end));
        }

        return travelSegments;
    }

    private static (float MinX, float MinY, float MaxX, float MaxY) CalculateBounds(
        IReadOnlyList<PreviewLine> previewLines,
        GCodeVectorPreviewSettings settings
    )
    {
        if (previewLines.Count == 0)
            return (0, 0, 1, 1);

        var visibleLines = previewLines
            .Where(p => ShouldIncludeInPreviewBounds(p.mode, settings))
            .ToList();
        // If the Draw flags hide every point, all points are measured instead.
        var boundsLines = visibleLines.Count > 0 ? visibleLines : previewLines.ToList();

        // Half the padding goes on each side, so BoundsPaddingMm 10 widens the box by 10 in total;
        // negative padding counts as 0.
        var padding = Math.Max(0f, settings.BoundsPaddingMm) / 2f;
        var minX = boundsLines.Min(p => p.posX) - padding;
        var maxX = boundsLines.Max(p => p.posX) + padding;
        var minY = boundsLines.Min(p => p.posY) - padding;
        var maxY = boundsLines.Max(p => p.posY) + padding;

        // Explicit bounds apply only when all four are set, and they can only widen the measured
        // box.
        if (
            settings.BoundsMinX.HasValue
            && settings.BoundsMaxX.HasValue
            && settings.BoundsMinY.HasValue
            && settings.BoundsMaxY.HasValue
        )
        {
            minX = Math.Min(settings.BoundsMinX.Value, minX);
            maxX = Math.Max(settings.BoundsMaxX.Value, maxX);
            minY = Math.Min(settings.BoundsMinY.Value, minY);
            maxY = Math.Max(settings.BoundsMaxY.Value, maxY);
        }

        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Uses the same point choice as CalculateBounds, without padding or explicit bounds; an empty
    /// list gives all zeros.
    /// </summary>
    private static (float MinX, float MinY, float MaxX, float MaxY) CalculateDataBounds(
        IReadOnlyList<PreviewLine> previewLines,
        GCodeVectorPreviewSettings settings
    )
    {
        if (previewLines.Count == 0)
            return (0, 0, 0, 0);

        var visibleLines = previewLines
            .Where(p => ShouldIncludeInPreviewBounds(p.mode, settings))
            .ToList();
        var boundsLines = visibleLines.Count > 0 ? visibleLines : previewLines.ToList();
        return (
            boundsLines.Min(p => p.posX),
            boundsLines.Min(p => p.posY),
            boundsLines.Max(p => p.posX),
            boundsLines.Max(p => p.posY)
        );
    }

    private static bool ShouldIncludeInPreviewBounds(
        GcodeMode mode,
        GCodeVectorPreviewSettings settings
    )
    {
        return mode switch
        {
            GcodeMode.Corte => settings.DrawCutting,
            GcodeMode.Contorno => settings.DrawContour,
            GcodeMode.Preenchimento => settings.DrawEngraving,
            GcodeMode.None => settings.DrawMovement,
            _ => false,
        };
    }

    /// <summary>
    /// Where a Corte, Contorno or Preenchimento point follows a point of another mode, inserts a
    /// copy of the earlier position carrying the later point's mode, intensity and LayerId. The
    /// segment start then counts for bounds and layer ids even when movement is hidden. The new
    /// zero-length segment draws nothing, and the following segment keeps its mode.
    /// </summary>
    private static List<PreviewLine> IncludeVisibleSegmentStartPoints(
        IReadOnlyList<PreviewLine> previewLines
    )
    {
        var expandedPreviewLines = new List<PreviewLine>(previewLines.Count * 2);
        for (int i = 0; i < previewLines.Count; i++)
        {
            var current = previewLines[i];
            expandedPreviewLines.Add(current);

            if (i >= previewLines.Count - 1)
                continue;

            var next = previewLines[i + 1];
            if (!IsVisibleLaserMode(next.mode) || IsVisibleLaserMode(current.mode))
                continue;

            expandedPreviewLines.Add(
                new(
                    current.travelMode,
                    next.mode,
                    current.posX,
                    current.posY,
                    current.tokI,
                    current.tokJ,
                    current.tokG,
                    next.intensity,
                    next.LayerId
                )
            );
        }

        return expandedPreviewLines;
    }

    private static bool IsVisibleLaserMode(GcodeMode mode)
    {
        return mode is GcodeMode.Corte or GcodeMode.Contorno or GcodeMode.Preenchimento;
    }
}
