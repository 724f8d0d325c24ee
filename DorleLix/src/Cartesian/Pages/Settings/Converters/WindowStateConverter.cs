/*
 * Shows each WindowState by its Portuguese name in the window-state list, for one-way display.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Converters
{
    /// <summary>
    /// Mostra um WindowState pelo nome em português na lista de estados da janela.
    /// </summary>
    public class WindowStateConverter : IValueConverter
    {
        /// <summary>
        /// Any value not matched falls back to its ToString(), and a null value gives null.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
        {
            WindowState.Normal => "Normal",
            WindowState.Minimized => "Minimizada",
            WindowState.Maximized => "Maximizada",
            WindowState.FullScreen => "Tela cheia",
            _ => value?.ToString()
        };

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
