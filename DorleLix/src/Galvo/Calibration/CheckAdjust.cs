using System;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// The small corrections the check screen lets you nudge by hand, so you
/// can tidy up what is left after the real correction has been applied:
/// a slide shift sideways and up or down, and a turn about the middle - for
/// the one difference the rig needs but the program cannot do on its own.
/// </summary>
/// <param name="OffsetXMm">Shifts the plate sideways, in mm.</param>
/// <param name="OffsetYMm">Shifts the plate up or down, in mm.</param>
/// <param name="RotationDeg">Turns the plate slightly about its own middle, in degrees.</param>
public sealed record CheckAdjust(
    double OffsetXMm = 0,
    double OffsetYMm = 0,
    double RotationDeg = 0)
{
    /// <summary>Carries a machine position into how it is placed while the board is up for checking - the same small corrections the real check applies.</summary>
    public (double X, double Y) Apply((double X, double Y) p)
    {
        // Degrees to radians. At 90, a = π/2, so c = 0 and s = 1, and (1, 0) turns to (0, 1)
        // before the shift is added.
        double a = RotationDeg * Math.PI / 180.0;
        double c = Math.Cos(a), s = Math.Sin(a);
        // The turn is about the machine origin, and the shift comes after it.
        return (c * p.X - s * p.Y + OffsetXMm, s * p.X + c * p.Y + OffsetYMm);
    }

    /// <summary>The reverse of <see cref="Apply"/> - carrying a screen position back to the machine reference the correction works from.</summary>
    public (double X, double Y) Undo((double X, double Y) p)
    {
        double a = -RotationDeg * Math.PI / 180.0;
        double c = Math.Cos(a), s = Math.Sin(a);
        // The shift comes off before the turn is undone, which is the reverse of Apply's order.
        // Undoing the turn first would leave the shift turned as well.
        double x = p.X - OffsetXMm, y = p.Y - OffsetYMm;
        return (c * x - s * y, s * x + c * y);
    }
}
