/*
 * Holds galvo timing settings: mark and travel speeds in mm per second, plus laser, polygon and
 * end delays in microseconds, which default to zero.
 */
namespace DorleLix.Modules.Shared.Services.GCode;

public sealed class GalvoTimingParameters
{
    public double DefaultMarkSpeedMmPerSecond { get; init; } = 100;
    public double TravelSpeedMmPerSecond { get; init; } = 2000;
    public double LaserOnDelayMicroseconds { get; init; }
    public double LaserOffDelayMicroseconds { get; init; }
    public double PolygonDelayMicroseconds { get; init; }
    public double EndDelayMicroseconds { get; init; }
}
