using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

/// <summary>
/// As linhas do desenho teórico (cada uma uma lista de pontos, em pixels da foto) numa só
/// geometria, para o traço da checagem. Uma linha de menos de dois pontos não é desenhada.
/// </summary>
public sealed class PolylinesGeometryConverter : IValueConverter
{
    public static readonly PolylinesGeometryConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not IReadOnlyList<IReadOnlyList<Point>> lines) return null;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var line in lines)
            {
                if (line.Count < 2) continue;
                context.BeginFigure(line[0], false);
                for (int i = 1; i < line.Count; i++) context.LineTo(line[i]);
                context.EndFigure(false);
            }
        }
        return geometry;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
