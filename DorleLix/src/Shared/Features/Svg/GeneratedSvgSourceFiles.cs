using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleLix.Modules.Shared.Features.Svg;

/// <summary>
/// Diretórios temporários responsáveis por preservar as fontes geradas pelo editor
/// de SVG — para <c>Novo Desenho</c>, <c>Gerar Material de Teste</c> e importações
/// (DXF/PDF). Cada chamada cria uma subpasta única.
/// </summary>
public static class GeneratedSvgSourceFiles
{
    /// <summary>Raiz das cópias arquivadas do editor / documentos novos.</summary>
    public static readonly string BlankDocumentRoot = Path.Combine(Path.GetTempPath(), "DorleLix", "NovoDesenho");

    /// <summary>Raiz dos materiais de teste gerados.</summary>
    public static readonly string GridTestRoot = Path.Combine(Path.GetTempPath(), "DorleLix", "TesteMaterial");

    /// <summary>Raiz dos renders SVG intermediários de DXF.</summary>
    public static readonly string DxfImportRoot = Path.Combine(Path.GetTempPath(), "DorleLix", "ImportarDxf");

    /// <summary>Raiz dos renders SVG intermediários de PDF.</summary>
    public static readonly string PdfImportRoot = Path.Combine(Path.GetTempPath(), "DorleLix", "ImportarPdf");

    /// <summary>
    /// Roots that Discard accepts when no list is passed.
    /// </summary>
    private static readonly string[] DefaultRoots =
    {
        BlankDocumentRoot,
        GridTestRoot,
        DxfImportRoot,
        PdfImportRoot
    };

    /// <summary>
    /// Cria uma subpasta exclusiva dentro de <paramref name="root"/>. Antes disso,
    /// remove os itens de <paramref name="root"/> mais antigos que
    /// <paramref name="sweepOnlyOlderThan"/> (<c>null</c> → remove todos).
    /// </summary>
    public static string CreateDirectory(string root, TimeSpan? sweepOnlyOlderThan = null)
    {
        // The sweep runs before the new folder exists, so this call never removes its own folder.
        // With null, it removes every folder and file already under root.
        SweepLeftovers(root, sweepOnlyOlderThan);

        // "N" gives 32 hex digits without hyphens, one new folder per call.
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Remove o diretório contendo <paramref name="filePath"/> — a pasta inteira do
    /// item, não só o arquivo — desde que ele esteja dentro de um dos diretórios
    /// raiz conhecidos. Ignorado silenciosamente para caminhos fora dessas raízes.
    /// </summary>
    public static void Discard(string filePath, IEnumerable<string>? roots = null)
    {
        // Null, empty or blank paths are ignored.
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        string directory;
        try
        {
            // Only the parent folder matters, so the file need not exist. Bad path syntax ends the
            // call quietly.
            directory = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? string.Empty;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return;
        }

        if (string.IsNullOrEmpty(directory))
            return;

        // Deletion is limited to folders under a known root. Any other path is left untouched.
        var pertence = (roots ?? DefaultRoots).Any(root => IsInsideRoot(directory, root));
        if (!pertence)
            return;

        TryDelete(directory);
    }

    private static bool IsInsideRoot(string directory, string root)
    {
        // The trailing separator stops a sibling such as ImportarDxfOld from matching ImportarDxf.
        // It also excludes the root itself, so a file lying directly in a root never causes the
        // root to be deleted.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Diretórios-irmãos mais velhos que o corte (ou todos, se o corte for <c>null</c>).
    /// A varredura é de um nível só — arquivos que vivem soltos em <paramref name="root"/>
    /// tambem são recolhidos.
    /// </summary>
    private static void SweepLeftovers(string root, TimeSpan? onlyOlderThan)
    {
        if (!Directory.Exists(root))
            return;

        // For example, one hour spares entries written within the last hour, while null removes
        // all entries.
        var cutoff = onlyOlderThan is { } spam ? DateTime.UtcNow - spam : (DateTime?)null;

        try
        {
            foreach (var directory in Directory.GetDirectories(root))
            {
                if (cutoff is { } corte && Directory.GetLastWriteTimeUtc(directory) >= corte)
                    continue;

                TryDelete(directory);
            }

            foreach (var filePath in Directory.GetFiles(root))
            {
                if (cutoff is { } corte && File.GetLastWriteTimeUtc(filePath) >= corte)
                    continue;

                TryDeleteFile(filePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Limpeza oportunista: não impede a geração do SVG principal.
        }
    }

    private static void TryDelete(string directory)
    {
        try
        {
            // A folder that is already gone is skipped without error.
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Diretório ainda preso (ex.: documento recém fechado ainda lendo o render).
        }
    }

    private static void TryDeleteFile(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Arquivo ainda preso (ex.: documento recém fechado ainda lendo o render).
        }
    }
}
