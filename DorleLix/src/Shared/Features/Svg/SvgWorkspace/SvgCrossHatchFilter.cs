using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using System;
using System.Linq;
using System.Xml.Linq;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Removes the crosshatch flag inkscape:cross_hatch from loaded SVG data.
/// </summary>
public static class SvgCrossHatchFilter
{
    public static bool Apply(XDocument document)
    {
        XNamespace inkscape = SvgLayerProperties.InkscapeNamespace;
        // Materialized first so that removing attributes does not disturb the Descendants
        // enumeration.
        var attributes = document.Descendants()
            .Select(element => element.Attribute(inkscape + "cross_hatch"))
            .Where(attribute => attribute != null)
            .ToList();

        foreach (XAttribute attribute in attributes)
        {
            attribute.Remove();
        }

        return attributes.Count > 0;
    }

    /// <summary>
    /// Removes inkscape:cross_hatch from an SVG file. The file is only saved when something
    /// was removed, and then without reformatting.
    /// </summary>
    public static bool RemoveFromFile(string svgPath)
    {
        // Whitespace is preserved here and formatting is disabled on save, so the rest of the file
        // keeps its layout.
        XDocument document = XDocument.Load(svgPath, LoadOptions.PreserveWhitespace);
        bool changed = Apply(document);
        // An unchanged file is never rewritten.
        if (!changed)
        {
            return false;
        }

        document.Save(svgPath, SaveOptions.DisableFormatting);
        return true;
    }
}
