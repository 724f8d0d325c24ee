using System;
using System.IO;
using UglyToad.PdfPig;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.PdfImport;

/// <summary>Leitura leve do PDF, suficiente para decidir a página.</summary>
/// <param name="PageCount">Total de páginas (sempre &gt;= 1 em um valor válido).</param>
public sealed record PdfDocumentInfo(int PageCount);

/// <summary>Lê dados de um PDF sem renderizar nada.</summary>
/// <remarks>
/// Usa <c>PdfDocument.Open</c> com <c>SkipMissingFonts</c> e <c>UseLenientParsing</c>.
/// </remarks>
public static class PdfInspector
{
    /// <summary>
    /// Abre o PDF e lê o número de páginas.
    /// </summary>
    /// <param name="pdfPath">Caminho do <c>.pdf</c>.</param>
    /// <remarks>
    /// Retorna <c>null</c> se o PdfPig não conseguir ler o arquivo ou se ele não tiver páginas.
    /// Arquivo inexistente, PDF ilegível ou protegido por senha continuam explicitados como
    /// <see cref="PdfImportException"/>.
    /// </remarks>
    public static PdfDocumentInfo? Inspect(string pdfPath)
    {
        // A missing file throws instead of returning null, so callers can tell it apart from an
        // unreadable PDF.
        if (File.Exists(pdfPath) == false)
        {
            throw new PdfImportException($"Não foi possível abrir o arquivo PDF: '{pdfPath}' não existe.");
        }

        // Only the page count is needed, so damaged files and missing fonts shouldn't stop the
        // count from being read.
        var options = new ParsingOptions(){SkipMissingFonts = true, UseLenientParsing = true};

        try
        {
            using var document = PdfDocument.Open(pdfPath, options);
            // Zero pages yields null, so a non-null result always has PageCount >= 1.
            return document.NumberOfPages > 0 ? new PdfDocumentInfo(document.NumberOfPages) : null;
        }
        catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException inner)
        {
            throw new PdfImportException(
                "Este PDF está protegido por senha, e o TelraVik não consegue abri-lo assim. " +
                "Remova a proteção no programa que o criou (ou salve uma cópia sem senha) e tente de novo.",
                inner);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Disk and permission errors keep their system message in the user text.
            throw new PdfImportException($"Não foi possível abrir o arquivo PDF: {error.Message}", error);
        }
        catch (Exception)
        {
            // Any other read failure returns null instead of throwing. Passed on as pageCount,
            // null skips the upper page check and adds a warning.
            return null;
        }
    }
}
