namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Distances, in millimeters, between the four corner <c>X</c> markers and the warped grid's bounding
/// rectangle. These are intentionally optional: measure every edge when possible, or supply the two
/// diagonals when the distorted scan makes one axis of measurement unreliable.
/// </summary>
public sealed record CornerMeasurements(
    double? TopMm = null,
    double? RightMm = null,
    double? BottomMm = null,
    double? LeftMm = null,
    double? DiagonalTopLeftToBottomRightMm = null,
    double? DiagonalTopRightToBottomLeftMm = null);
