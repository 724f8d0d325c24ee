namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>Parâmetro do `.cor` que a calibração compara com o da máquina, na ordem do relatório.</summary>
public enum CorCalibrationSetting
{
    InvertXy,
    FlipX,
    FlipY,
    MarkOffsetX,
    MarkOffsetY,
    CorrectionX,
    CorrectionY,
}
