/*
 * Maps a GcodeMode to a fully opaque solid brush, with one fixed hex color per mode.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Converters;

public class GcodeModeToColorConverter : IValueConverter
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
            // Each call builds a new brush, and modes not listed, such as None, fall back to a
            // fourth color.
            return mode switch
            {
                GcodeMode.Corte => new SolidColorBrush(Color.Parse("#ef4444"), 1.0),
                GcodeMode.Contorno => new SolidColorBrush(Color.Parse("#009ee2"), 1.0),
                GcodeMode.Preenchimento => new SolidColorBrush(Color.Parse("#10b981"), 1.0),
                _ => new SolidColorBrush(Color.Parse("#9aa4b2"), 1.0),
            };
        }

        // Values that are not a GcodeMode, including null, get a transparent brush rather than
        // null.
        return new SolidColorBrush(Colors.Transparent, 1.0);
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotImplementedException();
}
