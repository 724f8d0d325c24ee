using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Decides whether a text element's font-family is installed on this machine.
/// </summary>
public static class SvgFontAvailability
{
    /// <summary>
    /// Blank or whitespace names count as not installed without touching the cache, so they never
    /// start a font enumeration.
    /// </summary>
    public static bool IsInstalled(string family) => !string.IsNullOrWhiteSpace(family) && Installed.Contains(family);

    /// <summary>
    /// Families the document names that are not installed, in first-seen order, deduplicated
    /// case-insensitively. An element counts only when none of the families in its list is
    /// installed; <see cref="SvgFontResolver.FirstInstalled(string?, Func{string, bool})"/> resolves
    /// a list left to right, so an installed fallback after a missing head needs no warning.
    /// </summary>
    public static IReadOnlyList<string> FindMissingFamilies(SvgDocument document, Func<string, bool> isInstalled)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();

        foreach (var element in document.Descendants())
        {
            var names = SvgFontResolver.ParseFamilies(element.FontFamily);
            // An element with no font-family contributes nothing, and neither does one whose list
            // names any installed family.
            if (names.Count == 0 || names.Any(isInstalled))
            {
                continue;
            }

            // Only the head of the list is reported, and the case-insensitive set makes "Arial"
            // and "arial" report once, at the first element that names it.
            if (seen.Add(names[0]))
            {
                missing.Add(names[0]);
            }
        }

        return missing;
    }

    public static IReadOnlyList<string> FindMissingFamilies(SvgDocument document)
        => FindMissingFamilies(document, IsInstalled);

    // Resolved once from Avalonia's system font table and reused for every lookup.
    private static readonly InstalledFamilyCache Installed = new(
        static () => Avalonia.Media.FontManager.Current.SystemFonts.Select(static f => f.Name));
}

/// <summary>
/// Caches the installed family names, compared case-insensitively. If enumerating them
/// fails, an empty set is returned and nothing is cached, so the next lookup tries again.
/// </summary>
internal sealed class InstalledFamilyCache(Func<IEnumerable<string>> source)
{
    /// <summary>
    /// Shared empty set handed out when enumeration fails; it is never written to.
    /// </summary>
    private static readonly HashSet<string> None = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Volatile so a set built on one thread is seen whole by readers on other threads. Two threads
    /// that find it unset may both enumerate, and whichever set is written last is kept.
    /// </summary>
    private volatile HashSet<string> _families;

    public bool Contains(string family) => Families().Contains(family);

    private HashSet<string> Families()
    {
        var cached = _families;
        if (cached is not null)
        {
            return cached;
        }

        try
        {
            var resolved = new HashSet<string>(source(), StringComparer.OrdinalIgnoreCase);
            _families = resolved;
            return resolved;
        }
        catch
        {
            // The enumeration failed; answer with an empty set and leave the cache unset.
            return None;
        }
    }
}
