/*
 * Holds the tunable settings for cartesian motion timing: feeds in mm per minute, per-axis feed
 * caps that default to unbounded, and per-axis accelerations.
 */
namespace DorleLix.Modules.Shared.Services.GCode;

public sealed record CartesianTimingParameters
{
    public double DefaultFeedMmPerMinute { get; init; } = 1000;
    public double RapidFeedMmPerMinute { get; init; } = 5000;
    public double MaximumFeedXMmPerMinute { get; init; } = double.PositiveInfinity;
    public double MaximumFeedYMmPerMinute { get; init; } = double.PositiveInfinity;
    public double MaximumFeedZMmPerMinute { get; init; } = double.PositiveInfinity;
    public bool UseAxisAcceleration { get; init; }
    /// <summary>
    /// 1000 * 60 * 60 converts 1000 mm/s² to mm/min² (3,600,000), since both seconds in s² become
    /// minutes.
    /// </summary>
    public double XAccelerationMmPerMinuteSquared { get; init; } = 1000 * 60 * 60;
    public double YAccelerationMmPerMinuteSquared { get; init; } = 600 * 60 * 60;
    public double ZAccelerationMmPerMinuteSquared { get; init; } = 600 * 60 * 60;
    public bool StopAtFillingDirectionChanges { get; init; }
}
