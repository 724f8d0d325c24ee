/*
 * Gives each GcodeMode a solid brush for one-way bindings: red for Corte, blue for Contorno and
 * green for Preenchimento. Converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Cartesian.Converters
{
    public class GcodeModeToColorConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is GcodeMode mode)
            {
                // Any other GcodeMode value, such as an undefined number, falls to the neutral
                // grey.
                var color = mode switch
                {
                    GcodeMode.Corte => Color.Parse("#ef4444"),     // red-500
                    GcodeMode.Contorno => Color.Parse("#009ee2"),
                    GcodeMode.Preenchimento => Color.Parse("#10b981"), // emerald-500
                    _ => Color.Parse("#9aa4b2")                        // neutro
                };
                return new SolidColorBrush(color);
            }
            // Null or a value of another type gets a transparent brush instead of null, so the
            // target property still receives a brush.
            return new SolidColorBrush(Avalonia.Media.Colors.Transparent);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
