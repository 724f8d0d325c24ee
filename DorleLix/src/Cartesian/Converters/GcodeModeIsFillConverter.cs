/*
 * Returns true only when the bound value is GcodeMode.Preenchimento, for one-way bindings.
 * Converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Cartesian.Converters 
{
    /// <summary>
    /// Converte GcodeMode em Boolean indicando se é Preenchimento (True) ou outro (False)
    /// </summary>
    public class GcodeModeIsFillConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null, other modes and values of other types fail this pattern match and give false
            // instead of throwing.
            return value is GcodeMode mode && mode == GcodeMode.Preenchimento;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
