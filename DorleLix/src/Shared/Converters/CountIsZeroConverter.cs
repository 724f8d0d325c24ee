/*
 * Returns true only for a boxed int equal to 0; null, a long 0 or any other type gives false, and
 * converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace DorleLix.Modules.Shared.Converters;

public class CountIsZeroConverter : IValueConverter
{
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => value is int i && i == 0;

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotImplementedException();
}
