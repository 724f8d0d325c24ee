using Svg;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Um passo do histórico para atributos <c>transform</c>: guarda só o que a
/// operação mexeu, dos dois lados do histórico.
/// </summary>
public sealed class TransformElementsOperation(
    IReadOnlyList<TransformElementsOperation.Entry> entries) : ISvgWorkspaceOperation
{
    public void Undo()
    {
        // A null Before means there were no transforms, so an empty collection is set instead.
        // Entries are restored in list order.
        foreach (var entry in entries)
            entry.Element.Transforms = entry.Before ?? new SvgTransformCollection();
    }

    public void Redo()
    {
        // A null After likewise becomes an empty collection.
        foreach (var entry in entries)
            entry.Element.Transforms = entry.After ?? new SvgTransformCollection();
    }

    public sealed record Entry(
        SvgElement Element,
        SvgTransformCollection? Before,
        SvgTransformCollection? After);
}
