using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// Converts a theme resource key (e.g. "LinePulsaBrush") to that brush of the current theme.
/// </summary>
public class ResourceBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a key, a missing application or a key that names no brush gives no
        // brush.
        Application? app = Application.Current;
        if (value is string resourceKey
            && app is not null
            && app.TryGetResource(resourceKey, app.ActualThemeVariant, out object? resource)
            && resource is IBrush brush)
        {
            return brush;
        }

        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
