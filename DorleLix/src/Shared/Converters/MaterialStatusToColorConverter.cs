using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DorleLix.Modules.Shared.Pages.Materials;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// Dot colour of a material's status: factory default gray, edited amber, user-created green.
/// A non-status value gets a transparent brush.
/// </summary>
public class MaterialStatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            MaterialStatus.Default => new SolidColorBrush(Color.Parse("#9aa4b2")),
            MaterialStatus.Edited => new SolidColorBrush(Color.Parse("#f59e0b")),
            MaterialStatus.Created => new SolidColorBrush(Color.Parse("#10b981")),
            _ => new SolidColorBrush(Colors.Transparent)
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
