using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DorleLix.Modules.Shared.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.PdfImport;

/// <summary>O que a conversão produziu: o arquivo SVG e o que a interface deve contar ao usuário.</summary>
/// <param name="SvgPath">Caminho do <c>.svg</c> gerado.</param>
public sealed record PdfImportedFile(string SvgPath, IReadOnlyList<string> Warnings);

/// <summary>
/// Converte uma página de um PDF para SVG usando o Inkscape.
/// Todo o esforço fica em segundo plano; a tela só recebe o resultado pronto e com os
/// avisos a exibir. O PDF pode ser protegido por senha ou corrompido, pode demorar demais
/// para converter, a página pode estar em branco ou ser uma imagem (digitalizado) onde não há
/// vetor nenhum. Cada caso vira um erro com texto de usuário
/// (<see cref="PdfImportException"/>) ou um aviso.
/// </summary>
public static class PdfImporter
{
    // Arquivos temp de conversões antigas são removidos na próxima abertura.
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(1);

    /// <summary>
    /// Tempo máximo da conversão. PDFs gigantes podem levar muito tempo — por isso o prazo fica
    /// aqui, no motor, e não na tela.
    /// </summary>
    private static readonly TimeSpan ConversionTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Conversor padrão, sobre o executável do Inkscape apresentado pelo programa.</summary>
    private static readonly PdfToSvgConverter DefaultConverter =
        new(new InkscapeRunner(RunInkscapeAsync));

    /// <summary>Um arquivo é PDF se a extensão for <c>.pdf</c>, qualquer caixa.</summary>
    /// <param name="path">Caminho do arquivo.</param>
    public static bool IsPdf(string path) =>
        !string.IsNullOrEmpty(path) &&
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Abre o PDF e lê quantas páginas ele tem. É rápido (não renderiza nada), então roda na
    /// abertura sem mostrar carregamento: a tela precisa decidir, <i>antes</i> de converter, se
    /// pergunta qual página ou se já converte.
    /// Sempre roda em background e não pode travar a interface.
    /// PDF protegido por senha, inválido ou ilegível vira <see cref="PdfImportException"/> com
    /// o texto pronto para a tela.
    /// </summary>
    /// <param name="pdfPath">Caminho do <c>.pdf</c> original.</param>
    public static Task<PdfDocumentInfo?> InspectAsync(string pdfPath) => Task.Run(() => PdfInspector.Inspect(pdfPath));

    /// <summary>
    /// Converte uma página do PDF em um SVG temporário e o prepara para ser importado.
    /// Funciona em background e não pode travar a interface.
    /// </summary>
    /// <param name="pdfPath">Caminho do <c>.pdf</c> original.</param>
    /// <param name="page">Página a usar, contada a partir de 1.</param>
    /// <param name="pageCount">Total de páginas do PDF (<c>null</c> se não foi lido).</param>
    /// <param name="tempRoot">Pasta temporária (<c>null</c> usa a dos arquivos gerados pelo programa).</param>
    /// <param name="converter">Conversor (<c>null</c> usa o Inkscape); sobrescrevível em teste.</param>
    /// <param name="timeout">Prazo da conversão (<c>null</c> usa o padrão).</param>
    /// <param name="cancellationToken">Cancela a conversão.</param>
    public static Task<PdfImportedFile> ConvertToTempSvgAsync(
        string pdfPath,
        int page,
        int? pageCount,
        string? tempRoot = null,
        PdfToSvgConverter? converter = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => ConvertCoreAsync(pdfPath, page, pageCount, tempRoot, converter, timeout, cancellationToken),
            cancellationToken);

    /// <summary>Roda o Inkscape pelo executável apresentado pelo programa e espera ele terminar.</summary>
    /// <param name="arguments">Os argumentos, um por entrada (sem espaço extra por argumento).</param>
    /// <param name="cancellationToken">Cancelamento pedido pela UI.</param>
    /// <returns>O código de saída e tudo que o Inkscape escreveu.</returns>
    /// <exception cref="PdfImportException">O Inkscape não foi encontrado (instalação incompleta).</exception>
    private static async Task<InkscapeRunResult> RunInkscapeAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken)
    {
        // An empty path means no executable was found. It becomes a user-facing error instead of a
        // process start failure.
        string inkscape = InkscapeHandler.Singleton.InkscapePath;

        if (inkscape.Length == 0)
        {
            throw new PdfImportException(
                "O Inkscape, usado para ler PDF, não foi encontrado. Reinstale o TelraVik ou instale o Inkscape.");
        }

        // Validation is off, so a non-zero exit code doesn't throw here. The exit code and output
        // go back to the converter to judge.
        CliWrap.Buffered.BufferedCommandResult result = await CliWrap.Buffered.BufferedCommandExtensions.ExecuteBufferedAsync(
            CliWrap.Cli.Wrap(inkscape)
                .WithArguments(arguments)
                .WithValidation(CliWrap.CommandResultValidation.None),
            Encoding.UTF8,
            cancellationToken).ConfigureAwait(false);

        // Output and error text are joined with a newline so messages from either stream are kept.
        return new InkscapeRunResult(result.ExitCode, result.StandardOutput + "\n" + result.StandardError);
    }

    /// <summary>Corpo de <see cref="ConvertToTempSvgAsync"/>, já dentro do background.</summary>
    private static async Task<PdfImportedFile> ConvertCoreAsync(
        string pdfPath,
        int page,
        int? pageCount,
        string? tempRoot,
        PdfToSvgConverter? converter,
        TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(pdfPath))
        {
            throw new PdfImportException($"Não foi possível abrir o arquivo PDF: '{pdfPath}' não existe.");
        }

        // The page is 1-based. The upper bound is checked only when the page count is known.
        if (page < 1 || (pageCount is { } count && page > count))
        {
            string detail = pageCount is { } total
                ? $"Este PDF tem {total} página(s); a página {page} não existe."
                : $"Página {page} inválida.";
            throw new PdfImportException(detail);
        }

        string root = tempRoot ?? GeneratedSvgSourceFiles.PdfImportRoot;
        string directory = GeneratedSvgSourceFiles.CreateDirectory(root, StaleAfter);
        // A null page count is not greater than 1, so an unknown count gets the plain name. For
        // example, "plan.pdf" page 3 of 5 gives "plan_pag3.svg".
        string baseName = Path.GetFileNameWithoutExtension(pdfPath);

        // Com mais de uma página, o nome do SVG leva o número da página escolhida.
        string svgPath = Path.Combine(
            directory,
            pageCount > 1 ? $"{baseName}_pag{page}.svg" : baseName + ".svg");

        // Everything that can leave a partial SVG behind sits inside this try, including
        // cancellation.
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The deadline is linked to the caller's token, so either one cancels. The when filter
            // below tells them apart.
            deadline.CancelAfter(timeout ?? ConversionTimeout);

            try
            {
                await (converter ?? DefaultConverter).ConvertAsync(pdfPath, page, svgPath, deadline.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Foi o prazo que estourou, não o cancelamento pedido pelo usuário.
                throw new PdfImportException(
                    "A conversão do PDF demorou demais e foi interrompida. PDFs com uma quantidade muito grande de objetos (mapas, desenhos técnicos) podem não abrir; exporte só a parte que você precisa como SVG ou DXF.");
            }

            var warnings = new List<string>();
            // A null count also means the page number above could only be checked against the
            // lower bound.
            if (!pageCount.HasValue)
            {
                warnings.Add("Não foi possível contar as páginas deste PDF; foi aberta a página 1.");
            }

            PdfSvgSummary summary;
            try
            {
                // A malformed SVG surfaces as XmlException and becomes a user-facing error. Other
                // exceptions pass through unchanged.
                summary = PdfSvgSummary.Read(svgPath);
            }
            catch (XmlException inner)
            {
                throw new PdfImportException("A conversão do PDF não gerou um desenho válido.", inner);
            }

            // A blank page is an error, not a warning, so no empty drawing is returned. The page
            // number is named only when the PDF has more than one page.
            if (summary.IsEmpty)
            {
                throw new PdfImportException(
                    pageCount is { } total && total > 1
                        ? $"A página {page} deste PDF está em branco: não há nada para importar."
                        : "Esta página do PDF está em branco: não há nada para importar.");
            }

            // An image-only page is still returned. The user only gets a warning.
            if (summary.IsImageOnly)
            {
                warnings.Add(
                    "Esta página é uma imagem (PDF digitalizado ou arte em bitmap), não um desenho vetorial. " +
                    "Ela entrou como imagem: selecione-a e use \"Traçar vetor\" para obter os contornos.");
            }

            return new PdfImportedFile(svgPath, warnings);
        }
        catch
        {
            // Não deixa o arquivo que falhou aqui: nada o referencia.
            GeneratedSvgSourceFiles.Discard(svgPath, [root]);
            // A bare throw keeps the original exception and stack trace.
            throw;
        }
    }
}

/// <summary>
/// Falha esperada da importação de PDF, com o texto para o usuário pronto.
/// </summary>
/// <param name="message">Texto para o usuário.</param>
/// <param name="inner">Causa original.</param>
public sealed class PdfImportException(string message, Exception? inner = null) : Exception(message, inner);
