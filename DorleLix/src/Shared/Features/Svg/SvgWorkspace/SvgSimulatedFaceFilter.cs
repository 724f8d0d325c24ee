using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Remove o italico/negrito <b>sintetico</b> da arvore renderizada.
///
/// Skia trata <c>font-style</c>/<c>font-weight</c> como <b>requisito</b>: quando a
/// familia resolvida nao tem a face pedida, o fallback <i>sintetiza</i> (inclina,
/// engrossa) uma fonte regular.
///
/// O filtro nao troca a familia. So sobra italico/negrito quando a face real
/// existe; quando nao existe, o estilo volta a <c>normal</c> no proprio elemento.
/// </summary>
public static class SvgSimulatedFaceFilter
{
    public static void Apply(
        XDocument document,
        System.Func<string, bool, bool, (bool HasItalic, bool HasBold)> realFacesFor,
        System.Func<string, bool>? isInstalled = null)
    {
        // Text and tspan are each resolved on their own, so a tspan that inherits italic from its
        // text is checked and forced by itself.
        foreach (var element in document.Descendants().Where(
            element => element.Name.LocalName is "text" or "tspan").ToList())
        {
            var italic = IsItalic(ResolveInheritedProperty(element, "font-style"));
            var bold = IsBold(ResolveInheritedProperty(element, "font-weight"));

            // Sem italico nem negrito pedido, nao ha o que sintetizar.
            if (!italic && !bold) continue;

            var familia = ResolveInheritedProperty(element, "font-family");
            // The primary family is the first installed one in the list, or else the first one
            // declared. When neither gives a family, the element is left untouched.
            var primaria = SvgFontResolver.FirstInstalled(familia, isInstalled ?? SvgFontAvailability.IsInstalled)
                ?? SvgFontResolver.ParseFamilies(familia).FirstOrDefault();
            if (primaria is null) continue;

            var (hasItalic, hasBold) = realFacesFor(primaria, italic, bold);

            // sem a face real, o pedido viraria sintese: volta ao normal
            if (italic && !hasItalic) ForceDeclaration(element, "font-style", "normal");
            // The normal value goes on this element only. It is appended to its style, where it
            // wins because ReadDeclaration reads from the last declaration.
            if (bold && !hasBold) ForceDeclaration(element, "font-weight", "normal");
        }
    }

    private static bool IsItalic(string? value) =>
        string.Equals(value, "italic", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "oblique", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Weights of 600 and up count as bold, so "700" is bold and "550" is not. The relative
    /// "bolder" also counts.
    /// </summary>
    private static bool IsBold(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (string.Equals(value, "bold", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "bolder", StringComparison.OrdinalIgnoreCase))
            return true;

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var weight)
               && weight >= 600;
    }

    // A declaracao no `style` prevalece sobre o presentation attribute; sem nenhum
    // dos dois, a busca sobe pelos ancestrais.
    private static string? ResolveInheritedProperty(XElement element, string property)
    {
        // The nearest element that sets the property wins, and on one element the style beats the
        // attribute. The loop ends when it passes the root, whose Parent is null.
        for (var current = element; current is not null; current = current.Parent!)
        {
            var declaration = ReadDeclaration(current, property);
            if (declaration is not null) return declaration;

            var attribute = (string?)current.Attribute(property);
            if (attribute is not null && !string.IsNullOrWhiteSpace(attribute)) return attribute;
        }

        return null;
    }

    private static string? ReadDeclaration(XElement element, string property)
    {
        var style = (string?)element.Attribute("style");
        if (string.IsNullOrWhiteSpace(style)) return null;

        var declarations = style.Split(';', StringSplitOptions.RemoveEmptyEntries);
        // The scan runs from last to first so that a repeated declaration resolves to the later
        // one. For example, "font-style:normal;font-style:italic" gives italic.
        for (var i = declarations.Length - 1; i >= 0; i--)
        {
            var declaration = declarations[i];
            var separator = declaration.IndexOf(':');
            // Fragments with no colon, or with no name before it, are skipped.
            if (separator <= 0) continue;

            if (declaration.AsSpan(0, separator).Trim().Equals(property, StringComparison.OrdinalIgnoreCase))
            {
                var value = declaration[(separator + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }

        return null;
    }

    private static void ForceDeclaration(XElement element, string property, string value)
    {
        var style = ((string?)element.Attribute("style"))?.Trim() ?? string.Empty;
        // Without the semicolon, the new declaration would merge into the value of the last one.
        if (style.Length > 0 && !style.EndsWith(';')) style += ";";
        element.SetAttributeValue("style", style + property + ":" + value);
    }
}
