/*
 * Turns the theme name into the toggle button's icon: a moon while the theme is exactly "Light", a
 * sun for any other value, null included.
 */
using Avalonia.Data.Converters;
using IconPacks.Avalonia.Lucide;
using System;
using System.Globalization;

namespace DorleLix.Modules.Shared.Components.NavigationHeader.Converters
{
    public class ThemeToIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value as string == "Light" ? PackIconLucideKind.Moon : PackIconLucideKind.Sun;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only.
            throw new NotSupportedException();
        }
    }          
}
