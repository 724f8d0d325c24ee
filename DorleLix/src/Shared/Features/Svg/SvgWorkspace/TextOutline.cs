namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Contorno vetorial de um texto, no estado em que o conversor o entrega.
///
/// A geometria vem com a transformacao do proprio caminho gerado por fora: o
/// contorno so e comparavel com o documento quando essa transformacao e aplicada.
/// </summary>
/// <param name="PathData">Contorno em sintaxe de path do SVG.</param>
/// <param name="Transform">
/// Atributo <c>transform</c> do caminho gerado. Nulo quando o caminho não tem
/// transformação própria.
/// </param>
public sealed record TextOutline(string PathData, string? Transform);
