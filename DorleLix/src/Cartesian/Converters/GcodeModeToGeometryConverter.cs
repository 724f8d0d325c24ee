/*
 * Maps each GcodeMode to a Lucide icon kind from IconPacks for one-way bindings. Converting back
 * throws.
 */
using System;
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Cartesian.Converters
{
    public class GcodeModeToGeometryConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is GcodeMode mode)
            {
                // Corte gets a downward arrow, Contorno a pen line and Preenchimento a hand. Other
                // values return null, and the ! operator only silences the nullable warning.
                return mode switch
                {
                    GcodeMode.Corte => PackIconLucideKind.ArrowDownToLine,
                    GcodeMode.Contorno => PackIconLucideKind.PenLine,
                    GcodeMode.Preenchimento => PackIconLucideKind.Hand,
                    _ => null!
                };
            }
            return null!;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
