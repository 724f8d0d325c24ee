using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>
/// Zoom of the canvas to a stroke width in canvas units that shows as the parameter's screen
/// pixels (1 when not given) at any zoom.
/// </summary>
public class ZoomToPreviewStrokeThicknessConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double px = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 1.0;
        return value is double zoom && zoom > 0 ? px / zoom : px;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
