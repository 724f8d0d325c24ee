namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// The rigid correction a plate scan measures (<c>ProductionPlate.Fit</c>): a rotation
/// followed by a translation, in plate-frame millimeters.
/// </summary>
public sealed record PlateFrameCorrection(double RotationRad, double OffsetXMm, double OffsetYMm)
{
    /// <summary>Lands a plate-frame point in the corrected frame: rotate → translate.</summary>
    public (double X, double Y) Land(double x, double y)
    {
        // Positive RotationRad turns counter-clockwise: at 90°, (1, 0) lands on (0, 1) plus the
        // offset.
        double cos = Math.Cos(RotationRad), sin = Math.Sin(RotationRad);
        return (cos * x - sin * y + OffsetXMm, sin * x + cos * y + OffsetYMm);
    }
}
