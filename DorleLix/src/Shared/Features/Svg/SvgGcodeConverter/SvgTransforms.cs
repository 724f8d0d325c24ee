using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Services;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

/// <summary>
/// Preparos do SVG antes da conversão em G-code: origem do viewBox em (0, 0) e textos convertidos
/// em caminhos.
/// </summary>
public static class SvgTransforms
{
    private static readonly XNamespace SvgNs = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Elements that draw nothing and so keep no transform when the origin moves.
    /// </summary>
    private static readonly HashSet<string> NonDrawing = new(StringComparer.Ordinal)
    {
        "defs", "metadata", "namedview", "title", "desc", "style", "script"
    };

    /// <summary>
    /// Leva a origem do viewBox para (0, 0), deslocando o conteúdo pela mesma quantia, de modo que
    /// o desenho fique no mesmo lugar da folha. Sem viewBox, ou já com origem zero, o arquivo não
    /// é regravado.
    /// </summary>
    public static void NormalizeViewBoxOriginInPlace(string svgPath)
    {
        XDocument document = XDocument.Load(svgPath, LoadOptions.PreserveWhitespace);
        XElement? root = document.Root;
        string? viewBox = root?.Attribute("viewBox")?.Value;
        if (root == null || string.IsNullOrWhiteSpace(viewBox))
            return;

        string[] parts = viewBox.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double minX)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double minY))
            return;
        if (minX == 0 && minY == 0)
            return;

        root.SetAttributeValue("viewBox", $"0 0 {parts[2]} {parts[3]}");
        string shift = string.Create(CultureInfo.InvariantCulture, $"translate({-minX},{-minY})");
        foreach (XElement child in root.Elements().Where(e => !NonDrawing.Contains(e.Name.LocalName)))
        {
            // The shift is the outermost transform, applied after the element's own.
            string? own = child.Attribute("transform")?.Value;
            child.SetAttributeValue("transform", string.IsNullOrWhiteSpace(own) ? shift : shift + " " + own);
        }
        document.Save(svgPath, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Grava em <paramref name="outputPath"/> o SVG de entrada com cada texto trocado pelo
    /// caminho do seu contorno (pelo Inkscape). Sem textos, ou sem Inkscape, o arquivo é copiado
    /// como está; textos que o Inkscape não converteu ficam como texto.
    /// </summary>
    public static async Task SvgElementsToPath(string inputPath, string outputPath)
    {
        XDocument document = XDocument.Load(inputPath, LoadOptions.PreserveWhitespace);
        List<XElement> texts = document.Descendants(SvgNs + "text").ToList();
        if (texts.Count == 0 || InkscapeHandler.Singleton.InkscapePath.Length == 0)
        {
            File.Copy(inputPath, outputPath, true);
            return;
        }

        // Every text needs an id for Inkscape to select it.
        var ids = new List<string>();
        int next = 1;
        foreach (XElement text in texts)
        {
            string? id = text.Attribute("id")?.Value;
            if (string.IsNullOrWhiteSpace(id))
            {
                while (document.Descendants().Any(e => e.Attribute("id")?.Value == $"text{next}"))
                    next++;
                id = $"text{next++}";
                text.SetAttributeValue("id", id);
            }
            ids.Add(id);
        }

        IReadOnlyDictionary<string, TextOutline> outlines = await new InkscapeTextToPathConverter()
            .ConvertAsync(document.ToString(SaveOptions.DisableFormatting), ids);

        foreach (XElement text in texts)
        {
            string id = text.Attribute("id")!.Value;
            if (!outlines.TryGetValue(id, out TextOutline? outline) || outline == null)
                continue;

            // The outline lives where the text did, so it keeps the text's paint and layer
            // attributes; only the glyph layout goes away.
            var path = new XElement(SvgNs + "path",
                text.Attributes().Where(a => a.IsNamespaceDeclaration is false
                                             && a.Name.LocalName is not ("x" or "y" or "dx" or "dy" or "rotate" or "transform")));
            path.SetAttributeValue("d", outline.PathData);
            if (outline.Transform != null)
                path.SetAttributeValue("transform", outline.Transform);
            text.ReplaceWith(path);
        }

        document.Save(outputPath, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Retira dos <c>&lt;text&gt;</c> os nós só de espaço com quebra de linha (a indentação do
    /// arquivo entre os <c>tspan</c>), que o Inkscape desenharia como espaços.
    /// </summary>
    public static void RemoveTextIndentation(XDocument document, XNamespace svgNamespace)
    {
        var indentation = document.Descendants(svgNamespace + "text")
            .SelectMany(text => text.DescendantNodes().OfType<XText>())
            .Where(node => node.Value.Contains('\n') && string.IsNullOrWhiteSpace(node.Value))
            .ToList();
        foreach (XText node in indentation)
            node.Remove();
    }
}
