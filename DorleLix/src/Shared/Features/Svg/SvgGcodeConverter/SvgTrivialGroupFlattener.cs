using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

/// <summary>
/// Dissolves SVG groups that affect nothing: groups that sit only inside
/// other groups or the root, whose id (if any) is not referenced elsewhere,
/// and whose only presentation is simple, inheritable paint declared in
/// their style. The paint is pushed down onto the children, the children
/// take the group's place, and the moved elements are then gathered into
/// one new group per run under each kept layer.
/// </summary>
internal static class SvgTrivialGroupFlattener
{
    private const string InkscapeNamespace = "http://www.inkscape.org/namespaces/inkscape";
    private const string SodipodiNamespace = "http://sodipodi.sourceforge.net/DTD/sodipodi-0.dtd";

    // Style properties a group may carry and still be a candidate for removal:
    // they only describe paint, and paint reaches every descendant
    // through inheritance. Any property this set does not contain makes
    // the group an ordinary, affecting layer.
    private static readonly HashSet<string> InheritedPaintProperties = new(StringComparer.Ordinal)
    {
        "fill",
        "fill-opacity",
        "fill-rule",
        "stroke",
        "stroke-width",
        "stroke-opacity",
        "stroke-linecap",
        "stroke-linejoin",
        "stroke-miterlimit",
        "stroke-dasharray",
        "stroke-dashoffset",
    };

    // Element types a pushed-down paint declaration can be applied to.
    internal static readonly HashSet<string> GraphicElements = new(StringComparer.Ordinal)
    {
        "g",
        "path",
        "rect",
        "circle",
        "ellipse",
        "line",
        "polyline",
        "polygon",
        "text",
        "image",
        "use",
    };

    private static readonly Regex Reference = new(@"#([^\s)'"";,]+)", RegexOptions.Compiled);

    /// <summary>
    /// Returns the number of groups dissolved. The document is unchanged when this returns 0.
    /// </summary>
    public static int Flatten(XDocument document, Func<XElement, bool> keep, string wrapperIdPrefix)
    {
        var root = document.Root;
        if (root == null || root.Descendants().Any(e => e.Name.LocalName == "style"))
        {
            // CSS selectors may address groups by tag name; without a real
            // CSS parser the relocation below cannot keep that true.
            return 0;
        }

        var referencedIds = CollectReferencedIds(root);
        var moved = new HashSet<XElement>();
        var dissolved = 0;
        // The snapshot is in document order and is taken before the tree is changed. Inner groups
        // moved up by an outer dissolve are still visited later.
        foreach (var group in root.Descendants().Where(e => e.Name.LocalName == "g").ToList())
        {
            // ReplaceWith needs a parent, so a detached group cannot be dissolved.
            if (group.Parent == null || keep(group))
            {
                continue;
            }

            // Only groups nested in plain groups or the root are candidates.
            if (!group.Ancestors().All(a => a.Name.LocalName is "g" or "svg")
                || !TryReadPaintDeclarations(group, referencedIds, out var declarations))
            {
                continue;
            }

            var contents = group.Elements().ToList();
            // Paint can only be pushed onto graphic elements, so a painted group with any other
            // child element is kept.
            if (declarations.Count > 0 && contents.Any(c => !GraphicElements.Contains(c.Name.LocalName)))
            {
                continue;
            }

            foreach (var child in contents)
            {
                PushDown(child, declarations);
            }

            // Whitespace-only text nodes are dropped; every other node
            // takes the group's place in its original order.
            var survivors = group.Nodes()
                .Where(n => n is not XText text || !string.IsNullOrWhiteSpace(text.Value))
                .ToList();
            foreach (var node in survivors)
            {
                // Each survivor is detached first so ReplaceWith inserts these same instances
                // rather than copies of still-parented nodes. The moved set is later matched by
                // reference, so the identity must be kept.
                node.Remove();
            }
            // An empty survivor list simply deletes the group.
            group.ReplaceWith(survivors);

            // Moved non-group elements are remembered so they can be
            // regrouped under their kept layer afterwards.
            foreach (var child in contents.Where(c => c.Name.LocalName != "g"))
            {
                moved.Add(child);
            }

            dissolved++;
        }

        WrapMovedRunsUnderLayers(root, keep, moved, wrapperIdPrefix);
        return dissolved;
    }

    /// <summary>
    /// Under each kept group, gathers every run of consecutive moved
    /// elements into a newly inserted <c>&lt;g&gt;</c> whose id is the
    /// prefix followed by a running number. The relative order of the
    /// moved elements is unchanged.
    /// </summary>
    private static void WrapMovedRunsUnderLayers(
        XElement root,
        Func<XElement, bool> keep,
        HashSet<XElement> moved,
        string wrapperIdPrefix)
    {
        if (moved.Count == 0)
        {
            return;
        }

        var wrapperNumber = 1;
        // Kept layers are listed before wrappers are inserted. Moved elements whose parent is not
        // a kept group stay unwrapped.
        foreach (var container in root.Descendants().Where(e => e.Name.LocalName == "g" && keep(e)).ToList())
        {
            var run = new List<XElement>();
            // The trailing null works as a sentinel: it ends the loop on a non-moved step, so a
            // run that reaches the last child is still wrapped.
            foreach (var child in container.Elements().ToList().Concat(new XElement?[] { null }))
            {
                if (child != null && moved.Contains(child))
                {
                    run.Add(child);
                    continue;
                }

                if (run.Count > 0)
                {
                    var wrapper = new XElement(
                        container.Name.Namespace + "g",
                        new XAttribute("id", wrapperIdPrefix + wrapperNumber++));
                    // The wrapper is placed before the first element of the run, so the run keeps
                    // its position among its siblings.
                    run[0].AddBeforeSelf(wrapper);
                    foreach (var element in run)
                    {
                        element.Remove();
                    }

                    wrapper.Add(run);
                    run.Clear();
                }
            }
        }
    }

    // A group qualifies when its id is not referenced and its only
    // attributes are id, Inkscape/Sodipodi metadata, xml:space (when no
    // text descends from it) and a style made of inheritable paint.
    private static bool TryReadPaintDeclarations(
        XElement group,
        HashSet<string> referencedIds,
        out List<KeyValuePair<string, string>> declarations)
    {
        declarations = new List<KeyValuePair<string, string>>();
        var id = group.Attribute("id")?.Value;
        if (id != null && referencedIds.Contains(id))
        {
            return false;
        }

        foreach (var attribute in group.Attributes())
        {
            if (attribute.IsNamespaceDeclaration)
            {
                return false;
            }

            var ns = attribute.Name.NamespaceName;
            if (ns == InkscapeNamespace || ns == SodipodiNamespace)
            {
                continue;
            }

            // This must come before the namespace check, because xml:space has a non-empty
            // namespace and would otherwise disqualify the group.
            if (attribute.Name == XNamespace.Xml + "space")
            {
                // Whitespace handling matters to text descendants.
                if (group.Descendants().Any(e => e.Name.LocalName == "text"))
                {
                    return false;
                }
                continue;
            }

            if (ns.Length != 0)
            {
                return false;
            }

            switch (attribute.Name.LocalName)
            {
                case "id":
                    continue;
                case "style":
                    if (!TryReadStyle(attribute.Value, declarations))
                    {
                        return false;
                    }
                    continue;
                // Any other plain attribute disqualifies the group, including transform, class and
                // paint given as presentation attributes.
                default:
                    return false;
            }
        }

        return true;
    }

    private static bool TryReadStyle(string style, List<KeyValuePair<string, string>> declarations)
    {
        bool wellFormed;
        foreach (var (name, value) in ParseStyle(style, out wellFormed))
        {
            // A group's inline display adds nothing, so that declaration is ignored.
            if (name == "display" && value == "inline")
            {
                continue;
            }

            if (!InheritedPaintProperties.Contains(name)
                || value.Equals("inherit", StringComparison.OrdinalIgnoreCase)
                || value.Contains("!important", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A later declaration of a property replaces an earlier one.
            declarations.RemoveAll(d => d.Key == name);
            declarations.Add(new KeyValuePair<string, string>(name, value));
        }
        // One malformed declaration disqualifies the whole style, even if the others parsed.
        return wellFormed;
    }

    // The child's own paint outranks inherited group paint, so a group
    // declaration is appended to the child's style only when the child
    // has neither a presentation attribute nor a style declaration for
    // that property.
    private static void PushDown(XElement child, List<KeyValuePair<string, string>> declarations)
    {
        if (declarations.Count == 0)
        {
            return;
        }

        var existing = child.Attribute("style")?.Value ?? string.Empty;
        var declared = ParseStyle(existing, out _).Select(d => d.Name).ToHashSet(StringComparer.Ordinal);
        var additions = declarations
            .Where(d => child.Attribute(d.Key) == null && !declared.Contains(d.Key))
            .Select(d => d.Key + ":" + d.Value)
            .ToList();
        if (additions.Count == 0)
        {
            return;
        }

        // For example, "fill:red; " plus stroke:blue gives "fill:red;stroke:blue".
        var trimmed = existing.Trim().TrimEnd(';');
        child.SetAttributeValue(
            "style",
            trimmed.Length == 0
                ? string.Join(";", additions)
                : trimmed + ";" + string.Join(";", additions));
    }

    internal static List<(string Name, string Value)> ParseStyle(string style, out bool wellFormed)
    {
        var declarations = new List<(string Name, string Value)>();
        wellFormed = true;
        foreach (var declaration in style.Split(';'))
        {
            var trimmed = declaration.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            var colon = trimmed.IndexOf(':');
            // A declaration with no colon, an empty name or an empty value is skipped and marks
            // the style malformed. Names are lowercased, and values keep their case.
            if (colon <= 0 || colon == trimmed.Length - 1)
            {
                wellFormed = false;
                continue;
            }

            declarations.Add((
                trimmed[..colon].Trim().ToLowerInvariant(),
                trimmed[(colon + 1)..].Trim()));
        }

        return declarations;
    }

    internal static HashSet<string> CollectReferencedIds(XElement root)
    {
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        foreach (var attribute in root.DescendantsAndSelf().SelectMany(e => e.Attributes()))
        {
            // Attributes without '#' cannot hold a reference, so the regex is not run on them.
            if (attribute.Value.IndexOf('#') < 0)
            {
                continue;
            }

            // The id runs from '#' up to whitespace, ')', a quote, ';' or ','. For example,
            // url(#g1) gives g1. Hex colours are collected as well, which can only keep more
            // groups.
            foreach (Match match in Reference.Matches(attribute.Value))
            {
                referenced.Add(match.Groups[1].Value);
            }
        }

        return referenced;
    }
}
