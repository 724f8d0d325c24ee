/*
 * Reads and edits SVG elements through the Svg library's custom attribute dictionary, and works
 * out how big a document's drawing is and which unit it uses. Visibility lives in the inline style
 * text: the setters parse it into declarations with SetStyleDeclaration, drop or replace the
 * display entry, and write the result back. If nothing is left, they remove the style attribute.
 * Hidden and locked flags are separate keys from SvgLayerProperties that hold the text True. For
 * sizing, TryGetVisualBounds unions element bounds or falls back to the viewBox,
 * ResolveDocumentUnitType picks a unit, and ConvertToMillimeters turns a value in that unit into
 * millimeters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DorleLix.Modules.Shared.Services;
using Svg;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Features.Svg.SvgFormatter;

public static class SvgFormatterHelpers
{
    /// <summary>
    /// Replaces any existing value. The key is removed first, so TryAdd then succeeds and the
    /// method returns true; without the removal, TryAdd would keep the old value and return false.
    /// A missing key shows up as the default pair, whose Key is null.
    /// </summary>
    public static bool SetAttributeValue(SvgElement elem, string attr, string value)
    {
        var first = elem.CustomAttributes.FirstOrDefault(custom => custom.Key == attr);

        if (first.Key is not null)
        {
            elem.CustomAttributes.Remove(attr);
        }

        return elem.CustomAttributes.TryAdd(attr, value);
    }
    
    public static string? GetAttributeValue(SvgElement elem, string attr)
    {
        return elem.CustomAttributes.TryGetValue(attr, out string? value) ? value : null;
    }

    public static float GetFloatAttributeValue(SvgElement elem, string attr, float defaultValue = 0)
    {
        string? value = GetAttributeValue(elem, attr);
        // Parsing follows the current culture's number format. A missing attribute, or text that
        // doesn't parse such as "12px", yields defaultValue.
        return value is not null && float.TryParse(value, out float number) ? number : defaultValue;
    }
    
    public static int GetIntAttributeValue(SvgElement elem, string attr, int defaultValue = 0)
    {
        string? value = GetAttributeValue(elem, attr);
        return value is not null && int.TryParse(value, out int number) ? number : defaultValue;
    }

    /// <summary>
    /// Only the inline style attribute is consulted. An element counts as visible unless a
    /// declaration reads display:none, matched without regard to case and with spaces trimmed, so
    /// "fill:red; Display : NONE" counts as hidden.
    /// </summary>
    public static bool IsElementVisible(SvgElement elem)
    {
        string? style = GetAttributeValue(elem, "style");

        if (string.IsNullOrWhiteSpace(style))
        {
            return true;
        }

        return !StyleContainsDisplayNone(style);
    }

    public static void SetElementVisibility(SvgElement elem, bool isVisible)
    {
        string? style = GetAttributeValue(elem, "style");
        // Showing removes every display declaration instead of writing display:inline; hiding
        // replaces them with display:none, appended last. Example: "display:none;fill:red" made
        // visible becomes "fill:red".
        string? updatedStyle = SetStyleDeclaration(style, "display", isVisible ? null : "none");

        if (string.IsNullOrWhiteSpace(updatedStyle))
        {
            if (elem.CustomAttributes.ContainsKey("style"))
            {
                elem.CustomAttributes.Remove("style");
            }

            return;
        }

        SetAttributeValue(elem, "style", updatedStyle);
    }

    public static bool IsElementHidden(SvgElement elem)
    {
        // The flag counts as set only when the stored text is exactly "True". The comparison is
        // ordinal, so "true" or "1" read as not hidden.
        return GetAttributeValue(elem, SvgLayerProperties.Attributes.Hidden) == bool.TrueString;
    }

    public static void SetElementHidden(SvgElement elem, bool isHidden)
    {
        if (isHidden)
        {
            SetAttributeValue(elem, SvgLayerProperties.Attributes.Hidden, bool.TrueString);
            return;
        }

        // Clearing deletes the key instead of storing False, so an unset flag and a cleared one
        // look the same.
        if (elem.CustomAttributes.ContainsKey(SvgLayerProperties.Attributes.Hidden))
        {
            elem.CustomAttributes.Remove(SvgLayerProperties.Attributes.Hidden);
        }
    }

    public static bool IsElementLocked(SvgElement elem)
    {
        return GetAttributeValue(elem, SvgLayerProperties.Attributes.Locked) == bool.TrueString;
    }

    public static void SetElementLocked(SvgElement elem, bool isLocked)
    {
        if (isLocked)
        {
            SetAttributeValue(elem, SvgLayerProperties.Attributes.Locked, bool.TrueString);
            return;
        }

        if (elem.CustomAttributes.ContainsKey(SvgLayerProperties.Attributes.Locked))
        {
            elem.CustomAttributes.Remove(SvgLayerProperties.Attributes.Locked);
        }
    }

    /// <summary>
    /// Strips display declarations from this element and every descendant, depth first, and keeps
    /// the other style entries in their order. An element whose style then holds nothing loses the
    /// attribute.
    /// </summary>
    public static void ClearElementVisibilityRecursively(SvgElement elem)
    {
        string? style = GetAttributeValue(elem, "style");
        string? updatedStyle = SetStyleDeclaration(style, "display", null);

        if (string.IsNullOrWhiteSpace(updatedStyle))
        {
            if (elem.CustomAttributes.ContainsKey("style"))
            {
                elem.CustomAttributes.Remove("style");
            }
        }
        else
        {
            SetAttributeValue(elem, "style", updatedStyle);
        }

        foreach (SvgElement child in elem.Children)
        {
            ClearElementVisibilityRecursively(child);
        }
    }

    private static bool StyleContainsDisplayNone(string style)
    {
        return style
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split(':', 2, StringSplitOptions.TrimEntries))
            .Any(parts =>
                parts.Length == 2 &&
                string.Equals(parts[0], "display", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(parts[1], "none", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebuilds a style string. Every existing declaration of propertyName is dropped, without
    /// regard to case, the others keep their order, and a non-blank propertyValue is appended last.
    /// Entries without a colon are lost. The output has no spaces, and when nothing remains it is
    /// an empty string, not null. Example: ("fill:red; display:inline", "display", "none") gives
    /// "fill:red;display:none".
    /// </summary>
    private static string? SetStyleDeclaration(string? style, string propertyName, string? propertyValue)
    {
        List<KeyValuePair<string, string>> declarations = [];

        if (!string.IsNullOrWhiteSpace(style))
        {
            string[] entries = style.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (string entry in entries)
            {
                string[] parts = entry.Split(':', 2, StringSplitOptions.TrimEntries);

                if (parts.Length == 2 && !string.Equals(parts[0], propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    declarations.Add(new KeyValuePair<string, string>(parts[0], parts[1]));
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(propertyValue))
        {
            declarations.Add(new KeyValuePair<string, string>(propertyName, propertyValue));
        }

        return string.Join(";", declarations.Select(kvp => $"{kvp.Key}:{kvp.Value}"));
    }

    /// <summary>
    /// Combines the bounds of all visual descendants into one rectangle. Elements whose bounds are
    /// missing, NaN, infinite, or of zero width or height are left out.
    /// </summary>
    public static bool TryGetVisualBounds(global::Svg.SvgDocument svgDoc, out System.Drawing.RectangleF visualBounds)
    {
        visualBounds = System.Drawing.RectangleF.Empty;
        List<System.Drawing.RectangleF> validBounds = svgDoc
            .Descendants()
            .OfType<global::Svg.SvgVisualElement>()
            .Select(TryGetElementBounds)
            .Where(bounds => bounds.HasValue)
            .Select(bounds => bounds!.Value)
            .Where(IsValidBounds)
            .ToList();

        if (validBounds.Count == 0)
        {
            // With no usable element bounds, the viewBox stands in. The method returns false only
            // when the viewBox is missing or degenerate too.
            return TryGetViewBoxBounds(svgDoc, out visualBounds);
        }

        // Union yields the smallest rectangle that holds both, so (0,0,10,10) and (20,5,5,5) give
        // (0,0,25,10).
        visualBounds = validBounds.Aggregate(System.Drawing.RectangleF.Union);

        return true;
    }

    /// <summary>
    /// Precedence runs as follows: a real unit on the width, then a real unit on the height, then a
    /// units attribute read from the file at svgPath, and otherwise User. Percentage, None and User
    /// do not count as explicit units.
    /// </summary>
    public static global::Svg.SvgUnitType ResolveDocumentUnitType(SvgDocument svgDoc, string svgPath)
    {
        SvgUnitType? explicitUnit = GetPreferredExplicitUnit(svgDoc);

        if (explicitUnit.HasValue)
        {
            return explicitUnit.Value;
        }

        if (TryGetDocumentUnitFromFile(svgPath, out SvgUnitType fileUnit))
        {
            return fileUnit;
        }

        return SvgUnitType.User;
    }

    /// <summary>
    /// Returns the size of one user unit, expressed in dimension's own unit. Example: a width of
    /// 210 with a viewBox width of 793.7 gives about 0.2646. Without a positive viewBox dimension,
    /// the visual extent is the divisor; with neither, or with a zero dimension, the result is 1
    /// whatever targetUnit is.
    /// </summary>
    public static float ResolveUserUnitScale(SvgUnit dimension, float viewBoxDimension, float visualDimension, SvgUnitType targetUnit)
    {
        if (viewBoxDimension > 0 && dimension.Value > 0)
        {
            return dimension.Value / viewBoxDimension;
        }

        if (dimension.Value > 0 && visualDimension > 0)
        {
            return dimension.Value / visualDimension;
        }

        if (targetUnit != SvgUnitType.User)
        {
            return 1;
        }

        return 1;
    }

    private static SvgUnitType? GetPreferredExplicitUnit(SvgDocument svgDoc)
    {
        SvgUnitType? width = NormalizeExplicitUnit(svgDoc.Width.Type);
        if (width.HasValue)
        {
            return width.Value;
        }

        SvgUnitType? height = NormalizeExplicitUnit(svgDoc.Height.Type);
        if (height.HasValue)
        {
            return height.Value;
        }

        return null;
    }

    private static SvgUnitType? NormalizeExplicitUnit(SvgUnitType unitType)
    {
        return unitType switch
        {
            SvgUnitType.None => null,
            SvgUnitType.Percentage => null,
            SvgUnitType.User => null,
            _ => unitType
        };
    }

    private static bool TryGetDocumentUnitFromFile(string svgPath, out SvgUnitType unitType)
    {
        unitType = SvgUnitType.User;

        if (string.IsNullOrWhiteSpace(svgPath) || !File.Exists(svgPath))
        {
            return false;
        }

        XDocument xDocument = XDocument.Load(svgPath);
        XElement? root = xDocument.Root;

        if (root is null)
        {
            return false;
        }

        // Takes the first attribute in document order, on any element and in any namespace, whose
        // local name is document-units or units, ignoring case. If that first match holds text
        // TryMapUnit can't map, the search stops there and the method returns false.
        string? unitValue = root.DescendantsAndSelf()
            .Attributes()
            .FirstOrDefault(attribute =>
                string.Equals(attribute.Name.LocalName, "document-units", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(attribute.Name.LocalName, "units", StringComparison.OrdinalIgnoreCase))
            ?.Value;

        if (string.IsNullOrWhiteSpace(unitValue))
        {
            return false;
        }

        return TryMapUnit(unitValue, out unitType);
    }

    private static bool TryMapUnit(string unitValue, out SvgUnitType unitType)
    {
        unitType = SvgUnitType.User;

        // Input is trimmed and lowercased, so " MM " maps to Millimeter. "uu" and "user" succeed
        // with User; unknown text returns false, with User only as the out value.
        switch (unitValue.Trim().ToLowerInvariant())
        {
            case "px":
            case "pixel":
            case "pixels":
                unitType = SvgUnitType.Pixel;
                return true;

            case "mm":
            case "millimeter":
            case "millimeters":
                unitType = SvgUnitType.Millimeter;
                return true;

            case "cm":
            case "centimeter":
            case "centimeters":
                unitType = SvgUnitType.Centimeter;
                return true;

            case "in":
            case "inches":
            case "inch":
                unitType = SvgUnitType.Inch;
                return true;

            case "pt":
            case "point":
            case "points":
                unitType = SvgUnitType.Point;
                return true;

            case "pc":
            case "picas":
            case "pica":
                unitType = SvgUnitType.Pica;
                return true;

            case "em":
                unitType = SvgUnitType.Em;
                return true;

            case "uu":
            case "user":
                unitType = SvgUnitType.User;
                return true;

            default:
                return false;
        }
    }

    private static bool IsValidBounds(System.Drawing.RectangleF bounds)
    {
        return !bounds.IsEmpty
            && !float.IsNaN(bounds.X)
            && !float.IsNaN(bounds.Y)
            && !float.IsNaN(bounds.Width)
            && !float.IsNaN(bounds.Height)
            && !float.IsInfinity(bounds.X)
            && !float.IsInfinity(bounds.Y)
            && !float.IsInfinity(bounds.Width)
            && !float.IsInfinity(bounds.Height)
            && bounds.Width > 0
            && bounds.Height > 0;
    }

    private static System.Drawing.RectangleF? TryGetElementBounds(SvgVisualElement element)
    {
        // Bounds is looked up by reflection on the element's runtime type. A missing property, or
        // one that isn't a RectangleF, gives null.
        var boundsProperty = element.GetType().GetProperty("Bounds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (boundsProperty?.GetValue(element) is System.Drawing.RectangleF bounds)
        {
            return bounds;
        }

        return null;
    }

    private static bool TryGetViewBoxBounds(SvgDocument svgDoc, out System.Drawing.RectangleF bounds)
    {
        bounds = System.Drawing.RectangleF.Empty;

        if (svgDoc.ViewBox.Width <= 0 || svgDoc.ViewBox.Height <= 0)
        {
            return false;
        }

        bounds = new System.Drawing.RectangleF(
            svgDoc.ViewBox.MinX,
            svgDoc.ViewBox.MinY,
            svgDoc.ViewBox.Width,
            svgDoc.ViewBox.Height);

        return IsValidBounds(bounds);
    }

    /// <summary>
    /// Uses 25.4 mm per inch, with 72 points, 6 picas and 96 pixels per inch; User and None are
    /// treated as pixels. Example: 96 px gives 25.4, and 12 pt gives about 4.233. Other units, such
    /// as Em or Percentage, come back unchanged.
    /// </summary>
    public static double ConvertToMillimeters(float value, SvgUnitType unitType)
    {
        return unitType switch
        {
            SvgUnitType.Millimeter => value,
            SvgUnitType.Centimeter => value * 10.0,
            SvgUnitType.Inch => value * 25.4,
            SvgUnitType.Point => value * (25.4 / 72.0),
            SvgUnitType.Pica => value * (25.4 / 6.0),
            SvgUnitType.Pixel => value * (25.4 / 96.0),
            SvgUnitType.User => value * (25.4 / 96.0),
            SvgUnitType.None => value * (25.4 / 96.0),
            _ => value
        };
    }
}
