using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// Texto hexadecimal (#RRGGBB) para Color e de volta. Texto que não é cor não muda o controle.
/// </summary>
public class HexStringToColorConverter : IValueConverter
{
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => value is string hex && Color.TryParse(hex, out var cor) ? cor : BindingOperations.DoNothing;

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => value is Color cor ? $"#{cor.R:X2}{cor.G:X2}{cor.B:X2}" : BindingOperations.DoNothing;
}
