using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Converters
{
    /// <summary>
    /// Mostra o nome do tema ("Light", "Dark") em português na lista de temas.
    /// </summary>
    public class ThemeConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
        {
            "Light" => "Claro",
            "Dark" => "Escuro",
            _ => value?.ToString()
        };

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
