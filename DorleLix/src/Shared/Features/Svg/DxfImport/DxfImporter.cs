using System.Text;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>O que a conversão produziu: o arquivo SVG e os avisos a mostrar ao usuário.</summary>
/// <param name="SvgPath">Caminho do <c>.svg</c> gerado.</param>
public sealed record DxfImportedFile(string SvgPath, IReadOnlyList<string> Warnings);

/// <summary>
/// Converte um DXF num SVG temporário, em segundo plano, para a importação do editor. Falhas
/// esperadas chegam como <see cref="DxfImportException"/> com o texto para o usuário.
/// </summary>
public static class DxfImporter
{
    // Arquivos temp de conversões antigas são removidos na próxima abertura.
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(1);

    /// <summary>Um arquivo é DXF se a extensão for <c>.dxf</c>, qualquer caixa.</summary>
    public static bool IsDxf(string path) =>
        !string.IsNullOrEmpty(path) &&
        string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converte o DXF num SVG temporário. Com <paramref name="keepLayers"/>, cada camada do CAD vira
    /// uma camada do documento; sem, vira um grupo comum.
    /// </summary>
    public static Task<DxfImportedFile> ConvertToTempSvgAsync(string dxfPath, bool keepLayers, string? tempRoot = null) =>
        Task.Run(() =>
        {
            if (!File.Exists(dxfPath))
                throw new DxfImportException($"Não foi possível abrir o arquivo DXF: '{dxfPath}' não existe.");

            DxfConversionResult result = DxfToSvgConverter.Convert(dxfPath, keepLayers);

            string root = tempRoot ?? GeneratedSvgSourceFiles.DxfImportRoot;
            string directory = GeneratedSvgSourceFiles.CreateDirectory(root, StaleAfter);
            string svgPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(dxfPath) + ".svg");
            File.WriteAllText(svgPath, result.SvgContent, new UTF8Encoding(false));
            return new DxfImportedFile(svgPath, result.Warnings);
        });
}
