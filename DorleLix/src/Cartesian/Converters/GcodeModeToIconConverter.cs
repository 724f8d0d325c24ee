/*
 * Maps each GcodeMode to the path string of an SVG asset: scissors for Corte, print for
 * Preenchimento and pen-nib for Contorno. The result is a plain string, so whatever consumes the
 * binding must load the asset itself. Converting back throws.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Cartesian.Converters
{
    /// <summary>
    /// Converte valores GcodeMode para ícones correspondentes
    /// </summary>
    public class GcodeModeToIconConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is GcodeMode mode)
            {
                // This switch has no default, so an undefined GcodeMode drops to the null return
                // below, the same as null or a value of another type.
                switch (mode)
                {
                    case GcodeMode.Corte:
                        return "/Modules/Shared/Assets/scissors.svg";
                    case GcodeMode.Preenchimento:
                        return "/Modules/Shared/Assets/print.svg";
                    case GcodeMode.Contorno:
                        return "/Modules/Shared/Assets/pen-nib.svg";
                }
            }
            return null!;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
