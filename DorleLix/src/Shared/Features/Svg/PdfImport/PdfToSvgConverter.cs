using System.Globalization;

namespace DorleLix.Modules.Shared.Features.Svg.PdfImport;

/// <summary>
/// Converts one page of a PDF to SVG with Inkscape 1.x.
///
/// A page is selected by an option whose name Inkscape changed between releases.
/// When a conversion produces nothing and Inkscape's output names an option of
/// the attempt, the next variant is tried.
/// </summary>
public sealed class PdfToSvgConverter
{
    /// <summary>Inkscape 1.x page selections, most specific first.</summary>
    private static readonly string[][] Variants =
    [
        ["--pages={0}", "--pdf-font-strategy=draw-all"],
        ["--pages={0}"],
        ["--pdf-page={0}"]
    ];

    private readonly InkscapeRunner _run;

    /// <summary>The variant that last converted, carried across pages.</summary>
    private int _firstVariant;

    /// <param name="run">The process runner.</param>
    public PdfToSvgConverter(InkscapeRunner run)
    {
        _run = run;
    }

    /// <summary>
    /// Renders one page and verifies the result, leaving an SVG at
    /// <paramref name="svgPath"/>.
    /// </summary>
    public async Task ConvertAsync(
        string pdfPath,
        int page,
        string svgPath,
        CancellationToken cancellationToken = default)
    {
        // A variant that worked for an earlier page is tried first.
        int first = Volatile.Read(ref _firstVariant);

        // Starting at the remembered variant means earlier spellings are not tried again for later
        // pages on this instance.
        for (int variant = first; variant < Variants.Length; variant++)
        {
            // Every attempt writes to the same path, and a previous attempt's bytes
            // must not be able to pass the size check.
            if (File.Exists(svgPath))
                File.Delete(svgPath);

            // The output is kept only to decide whether a failed attempt is worth retrying with
            // the next spelling.
            var run = await _run
                .Invoke(BuildArguments(variant, page, pdfPath, svgPath), cancellationToken)
                .ConfigureAwait(false);

            if (File.Exists(svgPath) && new FileInfo(svgPath).Length > 0)
            {
                // Volatile makes the write visible to other threads converting pages on this
                // instance. When several succeed, the last write wins.
                Volatile.Write(ref _firstVariant, variant);
                return;
            }

            // Inkscape names the option it rejected; any other failure is final.
            if (variant >= Variants.Length - 1 ||
                !Variants[variant].Any(flag => run.Output.Contains(OptionName(flag), StringComparison.Ordinal)))
                break;
        }

        // Reached when the last variant failed, or when a failure's output named none of the
        // attempt's options. For example, output naming "--pdf-font-strategy" moves variant 0 on
        // to variant 1, while unrelated output ends here.
        throw new PdfImportException(
            "Não foi possível converter o PDF. O arquivo pode estar danificado ou usar um recurso " +
            "que o conversor não entende. Se ele abre em outro programa, exporte-o de lá como SVG " +
            "ou DXF.");
    }

    /// <summary>An option's name alone, whatever value the variant gave it.</summary>
    private static string OptionName(string flag) =>
        flag[..flag.IndexOf('=')];

    /// <summary>Command arguments for one attempt.</summary>
    internal static IReadOnlyList<string> BuildArguments(
        int variant,
        int page,
        string pdfPath,
        string svgPath)
    {
        var arguments = new List<string>();

        // Invariant culture keeps the page number in plain digits whatever the user's locale. For
        // example, "--pages={0}" with page 3 gives "--pages=3".
        foreach (var flag in Variants[variant])
            arguments.Add(string.Format(CultureInfo.InvariantCulture, flag, page));

        arguments.Add("--export-type=svg");
        arguments.Add("--export-plain-svg");
        // Option and value go in one list element, and no quoting is added here.
        arguments.Add("--export-filename=" + svgPath);
        // The PDF is the only positional argument and comes after every option.
        arguments.Add(pdfPath);

        return arguments;
    }
}
