using System.Collections.Concurrent;
using Avalonia.Media;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Strips the bold and italic a font family cannot supply with a real face.
///
/// A typeface whose requested style or weight the family only reaches by simulation is
/// rebuilt without that attribute, so the installed cut is drawn as it is. A weight other
/// than normal or bold is kept only where a real face with exactly that weight exists.
/// </summary>
public static class SvgFontFaces
{
    public static Typeface WithoutSimulations(Typeface typeface)
    {
        var italic = typeface.Style != FontStyle.Normal;
        var weight = typeface.Weight;
        var bold = SvgFontResolver.IsBoldish(weight);

        // Upright at normal weight needs no simulation, so the typeface is returned as it is.
        if (!italic && !bold && weight == FontWeight.Normal)
        {
            return typeface;
        }

        var (keepItalic, keepBold) = Resolve(typeface.FontFamily, italic, bold);
        var style = keepItalic ? FontStyle.Italic : FontStyle.Normal;
        // Only intermediate weights such as 500 or 800 are kept, and only when a real face has
        // that exact weight. A weight of 600 or more whose bold proved simulated is never kept.
        var keepWeight = weight != FontWeight.Normal
            && weight != FontWeight.Bold
            && (!bold || keepBold)
            && IsRealFace(typeface.FontFamily, style, weight);

        // The weight is the exact intermediate one if kept, else Bold when bold survived, else
        // Normal. Example: Medium (500) with no real Medium face becomes Normal, because IsBoldish
        // is false below 600.
        return new Typeface(
            typeface.FontFamily,
            style,
            keepWeight ? weight : bold && keepBold ? FontWeight.Bold : FontWeight.Normal);
    }

    // Whether the family resolves the exact style and weight without any simulation,
    // remembered per family, style and weight.
    private static readonly ConcurrentDictionary<(string Family, FontStyle Style, FontWeight Weight), bool> RealFaceCache = new();

    private static bool IsRealFace(FontFamily family, FontStyle style, FontWeight weight)
    {
        // Keyed by family name, so separate FontFamily objects with the same name share one entry.
        return RealFaceCache.GetOrAdd((family.Name, style, weight), _ =>
        {
            try
            {
                var glyphTypeface = new Typeface(family, style, weight).GlyphTypeface;
                // Weight and italic-ness are compared as well, because the family may return a
                // nearby face without simulating anything.
                return glyphTypeface.FontSimulations == FontSimulations.None
                    && glyphTypeface.Weight == weight
                    && (glyphTypeface.Style != FontStyle.Normal) == (style != FontStyle.Normal);
            }
            catch
            {
                // A typeface that cannot be built must not be able to fail a loaded document.
                return false;
            }
        });
    }

    // Which simulations a glyph typeface needs is asked once per distinct combination
    // instead of on every style rebuild.
    private static readonly ConcurrentDictionary<(string Family, bool Italic, bool Bold), (bool Italic, bool Bold)> Cache = new();

    private static (bool Italic, bool Bold) Resolve(FontFamily family, bool italic, bool bold)
    {
        if (!italic && !bold)
        {
            return (italic, bold);
        }

        // Cached per family name and requested pair. The unrequested attribute is always false in
        // the result.
        return Cache.GetOrAdd((family.Name, italic, bold), key => Probe(family, key.Italic, key.Bold));
    }

    private static (bool Italic, bool Bold) Probe(FontFamily family, bool italic, bool bold)
    {
        try
        {
            // Combinations first: a family can own a bold-italic cut without owning an upright
            // bold, in which case checking each property on its own concludes there is no real
            // italic at all and removes it. Checked in turn, both properties stay whenever the
            // full request resolves, and a property that proves simulated is dropped on its own.
            if (italic && bold && !Simulates(new Typeface(family, FontStyle.Italic, FontWeight.Bold)))
            {
                return (true, true);
            }

            if (italic && Simulates(new Typeface(family, FontStyle.Italic, FontWeight.Normal)))
            {
                italic = false;
            }

            // Bold is probed with the italic already decided, so a dropped italic is tested as
            // upright bold.
            if (bold && Simulates(new Typeface(family, italic ? FontStyle.Italic : FontStyle.Normal, FontWeight.Bold)))
            {
                bold = false;
            }

            return (italic, bold);
        }
        catch
        {
            // A typeface that cannot be built must not be able to fail a loaded document -
            // keep the style exactly as it was written.
            return (italic, bold);
        }
    }

    private static bool Simulates(Typeface typeface) => typeface.GlyphTypeface.FontSimulations != FontSimulations.None;

    /// <summary>
    /// Which of the two attributes this machine supplies a real face for, asked of the
    /// family the declared list actually resolves to rather than of its head.
    /// </summary>
    public static (bool Italic, bool Bold) RealFacesFor(string? family, bool italic, bool bold)
    {
        if (string.IsNullOrWhiteSpace(family) || (!italic && !bold))
        {
            return (italic, bold);
        }

        // When no listed name is installed this asks about the default family, which is the one
        // that will actually draw.
        return Resolve(SvgFontResolver.EffectiveFamily(family), italic, bold);
    }
}
