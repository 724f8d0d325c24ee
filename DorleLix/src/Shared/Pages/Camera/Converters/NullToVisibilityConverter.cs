/*
 * One-way binding converter that yields true exactly when the bound value is null.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace DorleLix.Modules.Shared.Pages.Camera.Converters;

public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value == null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // DoNothing leaves the source value unchanged when the target changes.
        return BindingOperations.DoNothing;
    }
}
