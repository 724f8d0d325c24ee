using DorleLix.Modules.Galvo.Calibration;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// Retrato da máquina de galvo selecionada ao abrir a calibração: caminho do <c>.cor</c> atual, rótulo,
/// tamanho da área e geometria. <see cref="IsCorrectionConfirmed"/> indica se o caminho do <c>.cor</c>
/// foi confirmado como sendo desta máquina.
/// </summary>
public sealed record FieldCalibrationContext(
    string? CurrentCorrectionPath,
    string MachineLabel,
    double AreaSizeMm,
    bool InvertXy,
    bool FlipX,
    bool FlipY,
    double MarkOffsetXMm,
    double MarkOffsetYMm,
    double CorrectionX,
    double CorrectionY,
    bool IsCorrectionConfirmed = true)
{
    /// <summary>Geometria da máquina formada por esses parâmetros.</summary>
    public MachineGeometry Geometry => new(InvertXy, FlipX, FlipY, MarkOffsetXMm, MarkOffsetYMm, CorrectionX, CorrectionY);

    /// <summary>
    /// Caminho de origem do <c>.cor</c> desta máquina, quando houver; opcional.
    /// </summary>
    public string? CurrentCorrectionSourcePath { get; init; }
}
