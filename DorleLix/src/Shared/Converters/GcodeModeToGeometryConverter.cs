/*
 * Maps a GcodeMode to a Lucide icon kind. Despite the geometry in its name, Convert returns a
 * PackIconLucideKind enum value, not a Geometry.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Converters;

public class GcodeModeToGeometryConverter : IValueConverter
{
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    )
    {
        if (value is GcodeMode mode)
        {
            // Modes outside the three listed, such as None, get Move.
            return mode switch
            {
                GcodeMode.Corte => PackIconLucideKind.Scissors,
                GcodeMode.Contorno => PackIconLucideKind.Spline,
                GcodeMode.Preenchimento => PackIconLucideKind.Printer,
                _ => PackIconLucideKind.Move,
            };
        }

        // Non-GcodeMode values, including null, give null, unlike the Move fallback for unlisted
        // modes.
        return null;
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotImplementedException();
}
