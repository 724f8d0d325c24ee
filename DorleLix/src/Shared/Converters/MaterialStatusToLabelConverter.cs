using System;
using System.Globalization;
using Avalonia.Data.Converters;
using DorleLix.Modules.Shared.Pages.Materials;

namespace DorleLix.Modules.Shared.Converters;

/// <summary>Tooltip text of a material's status.</summary>
public class MaterialStatusToLabelConverter : IValueConverter
{
    /// <summary>
    /// Unknown statuses give null, so no text is shown.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            MaterialStatus.Default => "Padrão de fábrica",
            MaterialStatus.Edited => "Padrão editado",
            MaterialStatus.Created => "Criado pelo usuário",
            _ => null
        };

    /// <summary>
    /// Only one-way binding is supported; converting back always throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
