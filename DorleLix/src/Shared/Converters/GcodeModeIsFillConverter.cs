/*
 * Turns a GcodeMode binding into a bool that is true only for Preenchimento. Any other mode, null
 * or a value of another type gives false, and bindings must stay one-way because ConvertBack
 * throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Converters
{
    public class GcodeModeIsFillConverter : IValueConverter
    {
        public object? Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) =>
            value is GcodeMode mode
            && mode == GcodeMode.Preenchimento;

        public object ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => throw new NotImplementedException();
    }
}
