using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// A layer's 1-based order to its swatch brush from LayerColorPalette. A non-order value gets a
/// transparent brush.
/// </summary>
public class LayerOrderToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int order ? LayerColorPalette.GetBrush(order) : Brushes.Transparent;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
