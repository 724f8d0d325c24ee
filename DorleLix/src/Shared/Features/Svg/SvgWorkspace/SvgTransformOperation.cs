using Avalonia;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Um deslocamento em mm aplicado de uma vez à seleção inteira.
/// </summary>
public sealed record SvgTransformOperation(
    IReadOnlyList<SvgElement> Elements,
    Matrix DeltaMm)
{
    /// <summary>
    /// Aplica <paramref name="DeltaMm"/> a cada elemento. Devolve <c>true</c> só quando
    /// a aplicação teve sucesso em TODOS os elementos.
    /// </summary>
    public bool Apply(Matrix documentToMm)
    {
        var ok = true;
        foreach (var element in Elements)
            ok &= SvgObjectTransformService.ApplyDeltaMm(element, DeltaMm, documentToMm);
        return ok;
    }
}
