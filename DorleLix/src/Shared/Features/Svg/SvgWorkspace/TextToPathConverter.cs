using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Common;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Converte com o Inkscape, passando por ações CLI explícitas: seleciona cada texto
/// pelo <c>id</c> do próprio elemento, converte-o em caminho e exporta o resultado.
/// </summary>
public sealed class InkscapeTextToPathConverter : ITextToPathConverter
{
    /// <summary>
    /// Sufixo anexado ao id do texto para identificar o caminho gerado, de modo que a
    /// busca no resultado nunca dependa do id original.
    /// </summary>
    internal const string OutputIdSuffix = "-path";

    /// <summary>
    /// Teto de espera da conversão inteira. Uma fonte mal resolvida prende o Inkscape
    /// esperando uma substituição, e sem teto isso prendia o usuário junto.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    public async Task<IReadOnlyDictionary<string, TextOutline>> ConvertAsync(
        string documentXml,
        IReadOnlyList<string> textIds)
    {
        // An empty list returns at once, with no Inkscape check and no disk access.
        if (textIds.Count == 0)
            return new Dictionary<string, TextOutline>();

        var inkscape = InkscapeHandler.Singleton;
        if (inkscape.InkscapePath.Length == 0)
            throw new InvalidOperationException(
                "O Inkscape não foi encontrado, e é ele que converte o texto em caminho.");

        // só letras e números: vai para a linha de comando dele e para um caminho em disco
        var directory = Path.Combine(CaminhosDiretorios.BaseTemp, "TextToPath", Guid.NewGuid().ToString("N"));
        // Each call gets its own folder, so simultaneous conversions never share input or output
        // files.
        Directory.CreateDirectory(directory);

        try
        {
            var inputPath = Path.Combine(directory, "entrada.svg");
            var outputPath = Path.Combine(directory, "saida.svg");
            await File.WriteAllTextAsync(inputPath, PrepareDocument(documentXml), new UTF8Encoding(false));

            // WaitAsync only stops awaiting after two minutes and throws TimeoutException. It does
            // not cancel the command's task.
            await inkscape.ExecuteCommandAsync("--shell", BuildShellInput(inputPath, outputPath, textIds))
                          .WaitAsync(Timeout);

            // A missing output file is an error for the whole batch, not a dictionary of nulls.
            if (!File.Exists(outputPath))
                throw new IOException("O Inkscape não gerou o resultado da conversão.");

            return ParseOutlines(await File.ReadAllTextAsync(outputPath), textIds);
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the result or the real
            // exception.
            try { Directory.Delete(directory, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Retira do documento a indentação do corpo dos <c>&lt;text&gt;</c>, preservando
    /// o restante do espaço em branco, antes de entregá-lo ao Inkscape.
    /// </summary>
    internal static string PrepareDocument(string documentXml)
    {
        // Whitespace is kept so that only the text indentation changes. Saving with
        // DisableFormatting stops indentation from being put back into text content.
        var document = XDocument.Parse(documentXml, LoadOptions.PreserveWhitespace);
        if (document.Root is not null)
            Modules.Shared.Features.Svg.SvgGcodeConverter.SvgTransforms.RemoveTextIndentation(
                document,
                document.Root.Name.Namespace);
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Comandos de ações: abre uma vez, converte cada texto do lote e exporta uma vez.
    /// </summary>
    internal static string BuildShellInput(string inputPath, string outputPath, IReadOnlyList<string> textIds)
    {
        // The whole batch runs in one Inkscape process: one open, one block of actions per id, and
        // one export.
        var actions = new InkscapeActionsBuilder().OpenFile(inputPath);

        foreach (var id in textIds)
        {
            // Clearing first stops the previous text's path from being combined into this one.
            actions.ClearSelection()
                   .SelectById(id)
                   // Objetos em caminho, desagrupa o(s) caminho(s) — um
                   // texto por linha vira um filho — e combina num único
                   // caminho composto.
                   .ObjectsToPath()
                   .Ungroup()
                   .CombinePaths()
                   .SetObjectAttribute("id", id + OutputIdSuffix)
                   .ClearSelection();
        }

        return actions.Export(outputPath, true).BuildShellInput();
    }

    internal static IReadOnlyDictionary<string, TextOutline> ParseOutlines(string outputSvg, IReadOnlyList<string> textIds)
    {
        var document = XDocument.Parse(outputSvg);
        var byId = new Dictionary<string, XElement>(StringComparer.Ordinal);

        // TryAdd keeps the first element with a given id in document order and ignores later
        // duplicates.
        foreach (var element in document.Descendants())
        {
            var id = element.Attribute("id")?.Value;
            if (!string.IsNullOrEmpty(id)) byId.TryAdd(id, element);
        }

        var result = new Dictionary<string, TextOutline>();

        foreach (var id in textIds)
        {
            TextOutline? outline = null;

            // Only a path element under the suffixed id counts. A group, an empty d, or nothing at
            // all gives a null entry.
            if (byId.TryGetValue(id + OutputIdSuffix, out var pathElement)
                && pathElement.Name.LocalName == "path")
            {
                var data = pathElement.Attribute("d")?.Value;
                if (!string.IsNullOrWhiteSpace(data))
                {
                    var transform = pathElement.Attribute("transform")?.Value;
                    outline = new TextOutline(data, string.IsNullOrWhiteSpace(transform) ? null : transform);
                }
            }

            // Every requested id gets a key, and null marks "not converted" as the interface
            // describes. A repeated id in textIds overwrites its earlier entry.
            result[id] = outline!;
        }

        return result;
    }
}
