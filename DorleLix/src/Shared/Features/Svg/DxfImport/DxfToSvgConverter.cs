/*
 * Loads a DXF file from a path or a stream, passes it through DxfEmbeddedObjectFilter, parses it,
 * and hands the result to DxfDrawingBuilder. Any load failure except running out of memory becomes
 * a DxfImportException with a message for the user.
 */
using IxMilia.Dxf;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>
/// Converts DXF drawings into SVG markup.
/// </summary>
public static class DxfToSvgConverter
{
    public static DxfConversionResult Convert(string dxfPath, bool layersAsSvgLayers = true)
    {
        using FileStream stream = File.OpenRead(dxfPath);
        // The file stream is disposed only after the whole conversion returns.
        return Convert(stream, layersAsSvgLayers);
    }

    /// <summary>
    /// Converts a DXF stream.
    /// </summary>
    public static DxfConversionResult Convert(Stream dxfStream, bool layersAsSvgLayers = true)
    {
        DxfFile file;
        try
        {
            file = DxfFile.Load(DxfEmbeddedObjectFilter.Apply(dxfStream));
        }
        catch (OutOfMemoryException)
        {
            // Running out of memory is rethrown as it is, not reported as a corrupt file.
            throw;
        }
        catch (Exception ex)
        {
            // The message, in Portuguese, says the DXF could not be read and that DWG files must
            // be saved as DXF first.
            throw new DxfImportException(
                "Não foi possível ler o arquivo DXF. Ele pode estar corrompido, incompleto ou não ser um DXF de verdade "
                + "(arquivos DWG não são aceitos: no CAD, use \"Salvar como\" e escolha DXF).", ex);
        }

        return new DxfDrawingBuilder(file, layersAsSvgLayers).Build();
    }
}
