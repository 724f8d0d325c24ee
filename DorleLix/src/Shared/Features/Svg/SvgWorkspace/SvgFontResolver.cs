using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Turns a font-family string into a name Avalonia can resolve on this machine, and
/// into a <see cref="FontFamily"/> when that name is installed. The first name in the
/// list that is actually installed wins.
/// </summary>
public static class SvgFontResolver
{
    /// <summary>
    /// Example: " 'Open Sans' , serif" gives ["Open Sans", "serif"]. Empty pieces, as in "a,,b",
    /// are dropped, and a null or blank string gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ParseFamilies(string? fontFamily)
    {
        if (string.IsNullOrWhiteSpace(fontFamily))
        {
            return Array.Empty<string>();
        }

        return fontFamily
            .Split(',')
            .Select(name => name.Trim().Trim('\'', '"').Trim())
            .Where(name => name.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Returns null for an empty list or when no name passes the check.
    /// </summary>
    public static string? FirstInstalled(string? fontFamily, Func<string, bool> isInstalled)
    {
        foreach (var name in ParseFamilies(fontFamily))
        {
            if (isInstalled(name))
            {
                return name;
            }
        }

        return null;
    }

    public static string? FirstInstalled(string? fontFamily)
        => FirstInstalled(fontFamily, SvgFontAvailability.IsInstalled);

    /// <summary>
    /// The family to hand to Avalonia for an element: the first installed name of the
    /// declared list, or the default family when none is installed.
    /// </summary>
    public static FontFamily EffectiveFamily(string? fontFamily)
    {
        var installed = FirstInstalled(fontFamily);
        return installed is null ? FontFamily.Default : new FontFamily(installed);
    }

    /// <summary>
    /// Prefers the installed name and otherwise shows the declared head, so the name the author
    /// asked for stays visible. Null only when the list is empty.
    /// </summary>
    public static string? DisplayFamily(string? fontFamily)
        => FirstInstalled(fontFamily) ?? ParseFamilies(fontFamily).FirstOrDefault();

    /// <summary>
    /// Lighter and Bolder map to fixed weights rather than to weights relative to the parent.
    /// Values not listed become Normal.
    /// </summary>
    public static FontWeight ToFontWeight(SvgFontWeight weight) => weight switch
    {
        SvgFontWeight.Lighter or SvgFontWeight.W100 => FontWeight.Thin,
        SvgFontWeight.W200 => FontWeight.ExtraLight,
        SvgFontWeight.W300 => FontWeight.Light,
        SvgFontWeight.Normal => FontWeight.Normal,
        SvgFontWeight.W500 => FontWeight.Medium,
        SvgFontWeight.W600 => FontWeight.SemiBold,
        SvgFontWeight.Bold or SvgFontWeight.Bolder or SvgFontWeight.W700 => FontWeight.Bold,
        SvgFontWeight.W800 => FontWeight.ExtraBold,
        SvgFontWeight.W900 => FontWeight.Black,
        _ => FontWeight.Normal,
    };

    /// <summary>
    /// Weight 600 and above counts as bold, so SemiBold is treated as bold.
    /// </summary>
    public static bool IsBoldish(FontWeight weight) => weight >= FontWeight.SemiBold;
}
