/*
 * Picks one of two theme brushes for a bool binding. The converter parameter names both resource
 * keys, and the chosen key is looked up in the running application's resources for the active
 * theme variant.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// Converts a bool to one of two theme resource Brushes.
/// Parameter format: "TrueResourceKey|FalseResourceKey"
/// Example: {Binding IsStateTrue, Converter={...}, ConverterParameter='AppAccentLeftFill|AppBorder'}
/// </summary>
public class BoolToResourceBrushConverter : IValueConverter
{
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    )
    {
        // Any parameter other than a string that splits into exactly two parts yields null. "A"
        // and "A|B|C" fail, while "|B" passes with an empty true key.
        if (
            parameter is not string param
            || param.Split('|', StringSplitOptions.None) is not
            {
                Length: 2
            } parts
        )
            return null;

        // Null or non-bool values take the false key.
        string resourceKey =
            value is bool b && b ? parts[0] : parts[1];

        Application? app = Application.Current;

        if (
            app is not null
            && app.TryGetResource(
                resourceKey,
                app.ActualThemeVariant,
                out object? resource
            )
            && resource is IBrush brush
        )
        {
            return brush;
        }

        // A missing key, or a resource that is not an IBrush, also gives null.
        return null;
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotImplementedException();
}
