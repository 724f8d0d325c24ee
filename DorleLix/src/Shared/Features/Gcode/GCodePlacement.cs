/*
 * Position, rotation in degrees and scale; Identity changes nothing.
 */
namespace DorleLix.Modules.Shared.Features.Gcode;

public readonly record struct GCodePlacement(double X, double Y, double AngleDeg, double Scale)
{
    public static GCodePlacement Identity => new(0, 0, 0, 1);
}
