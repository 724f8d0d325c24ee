/*
 * One-way binding converter that shows each filter type as a Portuguese display label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using CameraDLL.Models;

namespace DorleLix.Modules.Shared.Pages.Camera.Converters;

public class FiltersConverter : IValueConverter
{
    private static readonly Dictionary<FilterType, string> _map = new()
    {
        { FilterType.Canny, "Canny" },
        { FilterType.Sobel, "Sobel" },
        { FilterType.GrayScale, "Escala de Cinza" },
        { FilterType.GaussianBlur, "Desfoque Gaussiano" },
        { FilterType.Blur, "Desfoque" },
        { FilterType.Dilate, "Dilatar" },
        { FilterType.Erode, "Erodir" },
        { FilterType.ColorThreshold, "Limiar de Cor" },
        { FilterType.HsvThreshold, "Limiar HSV" },
        { FilterType.BrightnessContrast, "Brilho e Contraste" }
    };

    public object Convert(object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // Filter types without an entry fall back to their enum name. Any other value falls back
        // to its ToString, and null becomes an empty string.
        if (value is FilterType ft && _map.TryGetValue(ft, out var label))
            return label;

        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        // Labels are never parsed back into filter types, so this converter suits only one-way
        // bindings.
        throw new NotSupportedException();
    }
}
