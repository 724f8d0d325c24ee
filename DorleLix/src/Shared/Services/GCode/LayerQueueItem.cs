namespace DorleLix.Modules.Shared.Services.GCode;

/// <summary>
/// Representa itens colocados na fila de job na run screen
/// </summary>

public class LayerQueueItem
{
    /// <summary>
    /// FilePath must be given at creation. The other values default to zero or null when omitted.
    /// </summary>
    public required string FilePath { get; init; }
    public float PowerPercent { get; init; } = 0;
    public float MarkSpeed { get; init; }
    public float? FrequencyKhz { get; init; }
    public float? QPulseUs { get; init; }
}
