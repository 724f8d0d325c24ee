using System.Xml;

namespace DorleLix.Modules.Shared.Features.Svg.PdfImport;

/// <summary>
/// What a converted PDF page holds, counted from the rendered SVG.
/// </summary>
public readonly record struct PdfSvgSummary(int Shapes, int Texts, int Images)
{
    /// <summary>Containers whose children never reach the artwork and must not be counted.</summary>
    private static readonly HashSet<string> NonRenderingContainers =
    [
        "defs",
        "clipPath",
        "mask",
        "pattern",
        "marker",
        "symbol",
        "metadata",
        "namedview"
    ];

    /// <summary>Filled or stroked outlines.</summary>
    private static readonly HashSet<string> ShapeNames =
        ["path", "rect", "circle", "ellipse", "line", "polyline", "polygon"];

    /// <summary>Nothing on the page can be engraved.</summary>
    public bool IsEmpty => Shapes == 0 && Texts == 0 && Images == 0;

    /// <summary>
    /// The page holds pictures and neither outlines nor text: a scan or a
    /// flattened visual with no drawable line.
    /// </summary>
    public bool IsImageOnly => Shapes == 0 && Texts == 0 && Images > 0;

    /// <summary>Counts the artwork in a PDF that Inkscape has converted to SVG.</summary>
    /// <remarks>
    /// Declarations are ignored and no external resource is resolved.
    /// </remarks>
    public static PdfSvgSummary Read(string svgPath)
    {
        using var stream = File.OpenRead(svgPath);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null
        });

        int shapes = 0, texts = 0, images = 0;
        // Skips the declaration, comments and whitespace before the root, so the first pass of the
        // loop starts on the root element.
        reader.MoveToContent();

        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            string name = reader.LocalName;

            // LocalName drops any prefix, so a prefixed container such as a namedview from an
            // editor namespace is still matched.
            if (NonRenderingContainers.Contains(name))
            {
                // Skip moves past the whole subtree and its end tag and leaves the reader on the
                // next node. Calling Read here as well would step over a sibling. The paths inside
                // a clipPath or defs are never counted.
                reader.Skip();
                continue;
            }

            // A name outside all three sets, such as g or tspan, adds nothing but is still
            // descended into.
            if (ShapeNames.Contains(name))
                shapes++;
            else if (name == "text")
                texts++;
            else if (name == "image")
                images++;

            // Children still matter: a <g> groups shapes that count themselves,
            // and a <text> holds <tspan> elements.
            reader.Read();
        }

        return new PdfSvgSummary(shapes, texts, images);
    }
}
