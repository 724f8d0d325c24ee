// Stands in for IxMilia.Dxf.DxfFile from the IxMilia.Dxf package (not served here).
// Reads an ASCII DXF: $INSUNITS from HEADER, the LAYER table, the BLOCKS and the ENTITIES the
// DXF import draws. Other sections, tables and entity types are skipped.
using System.Text;
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf;

public class DxfFile
{
    public DxfHeader Header { get; } = new();
    public List<DxfLayer> Layers { get; } = new();
    public List<DxfBlock> Blocks { get; } = new();
    public List<DxfEntity> Entities { get; } = new();

    /// <summary>
    /// Reads an ASCII DXF. Throws InvalidDataException for a binary DXF and FormatException when
    /// the text is not made of group code/value line pairs.
    /// </summary>
    public static DxfFile Load(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        if (bytes.AsSpan().StartsWith("AutoCAD Binary DXF"u8))
            throw new InvalidDataException("Binary DXF is not supported.");

        // Files from AutoCAD 2007 on are UTF-8; older ones use a single-byte code page.
        string text;
        try
        {
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            text = Encoding.Latin1.GetString(bytes);
        }
        return new DxfReader(text).Read();
    }
}
