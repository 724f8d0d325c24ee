/*
 * Lists the ways placing G-code as tiles can fail, and declares a host that exposes a settable
 * placement, a pivot point and a canvas-placement flag.
 */
using Avalonia;
using DorleLix.Modules.Shared.Features.Svg;

namespace DorleLix.Modules.Shared.Features.Gcode;

public enum GCodeTileFailure
{
    None,
    InvalidGrid,
    NoArtwork,
    RelativeMoves,
    UnsupportedCoordinateCommand,
    AmbiguousStart,
    TooLarge,
    BrokenTiling
}

public interface IGCodePlacementHost
{
    GCodePlacement Placement { get; set; }

    Point TransformPivotMm { get; }

    bool CanPlaceOnCanvas { get; }
}
