using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;

namespace DorleLix.Modules.Shared.Features.Gcode;

/// <summary>Options for the vector preview of G-code.</summary>
public sealed class GCodeVectorPreviewSettings
{
    public bool DrawCutting { get; set; } = true;
    public bool DrawContour { get; set; } = true;
    public bool DrawEngraving { get; set; } = true;
    /// <summary>
    /// Travel moves are off by default. The other kinds are drawn.
    /// </summary>
    public bool DrawMovement { get; set; }
    public bool IncludeVisibleSegmentStartPoints { get; set; } = true;
    public float BoundsPaddingMm { get; set; } = 0.18f;

    /// <summary>Optional bounds of the preview area.</summary>
    public float? BoundsMinX { get; set; }
    public float? BoundsMaxX { get; set; }
    public float? BoundsMinY { get; set; }
    public float? BoundsMaxY { get; set; }
}

/// <summary>One layer of the preview geometry.</summary>
public sealed class GCodeVectorPreviewLayerSegment
{
    /// <summary>Name of the layer.</summary>
    public string LayerId { get; init; } = string.Empty;

    /// <summary>
    /// The null! default only satisfies the compiler, so every instance must set Geometry when
    /// created.
    /// </summary>
    public Geometry Geometry { get; init; } = null!;

    /// <summary>Spacing of fill lines in millimetres, if any.</summary>
    public float? FillLineSpacingMm { get; init; }
}

/// <summary>Preview geometry plus the extents it occupies, all in millimetres.</summary>
public sealed class GCodeVectorPreviewResult
{
    /// <summary>
    /// Travel paths are kept apart from the layer geometry and may be absent.
    /// </summary>
    public Geometry? TravelGeometry { get; init; }
    public IReadOnlyList<GCodeVectorPreviewLayerSegment> LayerSegments { get; init; } = Array.Empty<GCodeVectorPreviewLayerSegment>();

    /// <summary>
    /// With no layer segments this is null, even if the Data extents hold values.
    /// </summary>
    public Rect? DrawingBounds =>
        LayerSegments.Count == 0
            ? null
            : new Rect(new Point(DataMinX, DataMinY), new Point(DataMaxX, DataMaxY));

    public float DrawingWidthMm { get; init; }
    public float DrawingHeightMm { get; init; }
    public float DataMinX { get; init; }
    public float DataMaxX { get; init; }
    public float DataMinY { get; init; }
    public float DataMaxY { get; init; }
}
