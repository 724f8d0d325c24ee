namespace DorleLix.Modules.Shared.Services.Conveyor;

/// <summary>
/// Optional CIRCLE_HOUGH parameter overrides for a conveyor run; null fields keep the model's defaults.
/// </summary>
public sealed record CircleHoughOverrides(
    double? Dp,
    int? MinDist,
    int? Param1,
    int? MinRadius,
    int? MaxRadius);
