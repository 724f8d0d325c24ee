namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Parâmetros do Traçado de Imagem (painel).
/// </summary>
public sealed class ImageTraceOptions
{
    /// <summary>Limiar 0-255: brightness_cutoff = luminância máxima incluída; edge_detect = intensidade mínima da aresta.</summary>
    public int Threshold { get; init; } = 250;

    /// <summary>
    /// Left unset, this is the enum's zero-valued member. Only the cutoff and edge methods read
    /// Threshold; the grey and colour methods use GrayLevels and ColorCount.
    /// </summary>
    public ImageTraceMethod Method { get; init; }

    /// <summary>Inverte a seleção (aplica-se a brightness_cutoff, edge_detect e gray; não a color).</summary>
    public bool Invert { get; init; }

    /// <summary>Número de tons de cinza (gray) — 2-8.</summary>
    public int GrayLevels { get; init; } = 4;

    /// <summary>Número de cores dominantes (color quantization) — 2-16.</summary>
    public int ColorCount { get; init; } = 5;

    /// <summary>Área mínima de região, em pixels.</summary>
    public double MinRegionAreaPx { get; init; } = 3.0;
}
