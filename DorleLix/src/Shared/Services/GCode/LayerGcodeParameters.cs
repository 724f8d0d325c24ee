using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Services.GCode;

/// <summary>
/// Parâmetros de gcode por layer retornados pelo SVG Wizard.
/// </summary>
internal class LayerGcodeParameters
{
    /// <summary>
    /// Intensidade/potência (0-100)
    /// </summary>
    public float? PowerPercent { get; init; }

    /// <summary>
    /// Velocidade (0-100)
    /// </summary>
    public int? VelocityPercent { get; init; }

    /// <summary>
    /// Modo de operação (Vectorizing, CrossFilling, etc.)
    /// </summary>
    public GcodeMode? Mode { get; set; }

    /// <summary>
    /// Número de passes
    /// </summary>
    public int? Passes { get; init; }

    /// <summary>
    /// Espaçamento entre linhas de preenchimento (mm)
    /// </summary>
    public float? FillingLineSpacingMm { get; init; }

    /// <summary>
    /// Threshold para bitmap
    /// </summary>
    public int? Threshold { get; init; }

    /// <summary>
    /// Ângulo de preenchimento (graus)
    /// </summary>
    public float? FillAngleDeg { get; init; }

    /// <summary>
    /// Ângulo de preenchimento secundário (graus)
    /// </summary>
    public float? FillAngle2Deg { get; init; }

    /// <summary>
    /// Frequência em kHz
    /// </summary>
    public float? FrequencyKhz { get; init; }

    /// <summary>
    /// Largura de pulso em microssegundos
    /// </summary>
    public float? QPulseUs { get; init; }
}
