namespace DorleLix.Modules.Shared.Services.Conveyor;

/// <summary>
/// Status pushed to the conveyor status stream: message, counts, current/last object and
/// the duration of the last mark.
/// </summary>
public record ConveyorStatusUpdate(
    string Message,
    int? CurrentObjectId,
    int? LastMarkedId,
    TimeSpan? LastMarkDuration,
    int MarkedCount,
    int TotalQuantity,
    bool IsContinuous = false);
