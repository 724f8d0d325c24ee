// Stands in for IxMilia.Dxf.Blocks.DxfBlock from the IxMilia.Dxf package (not served here).
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf.Blocks;

/// <summary>A block definition of the BLOCKS section, placed in the drawing by DxfInsert.</summary>
public class DxfBlock
{
    public string Name { get; set; } = "";
    public string Layer { get; set; } = "0";
    public DxfPoint BasePoint { get; set; }
    public List<DxfEntity> Entities { get; } = new();
}
