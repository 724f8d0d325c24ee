using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// Stroke width of a preview path from (its own width in canvas units, highlighted/selected,
/// canvas zoom): never thinner than one screen pixel, and twice as wide when highlighted.
/// </summary>
public class PreviewStrokeThicknessConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        double thickness = values.Count > 0 && values[0] is double t ? t : 0;
        bool highlighted = values.Count > 1 && values[1] is true;
        double zoom = values.Count > 2 && values[2] is double z && z > 0 ? z : 1;
        return Math.Max(thickness, 1.0 / zoom) * (highlighted ? 2 : 1);
    }
}
