/*
 * Yields true only when the bound GcodeMode is Corte or Contorno. Every other mode, null or a
 * value of another type yields false, and ConvertBack throws, so the binding must stay one-way.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Converters
{
    public class GcodeModeSupportsPassesConverter : IValueConverter
    {
        public object? Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) =>
            value is GcodeMode mode
            && (
                mode == GcodeMode.Corte
                || mode == GcodeMode.Contorno
            );

        public object ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture
        ) => throw new NotImplementedException();
    }
}
