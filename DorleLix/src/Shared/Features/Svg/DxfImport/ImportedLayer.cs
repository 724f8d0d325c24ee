namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>The drawable geometry collected from one DXF layer, already flattened and ordered.</summary>
internal sealed class ImportedLayer(string name)
{
    public string Name { get; } = name;
    /// <summary>
    /// Shapes are written in list order, so this order is the SVG drawing order.
    /// </summary>
    public List<ImportedShape> Shapes { get; } = [];
}
