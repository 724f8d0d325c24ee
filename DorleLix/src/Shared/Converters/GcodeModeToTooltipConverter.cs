/*
 * Maps a GcodeMode to tooltip text that repeats the enum member name for Corte, Contorno and
 * Preenchimento.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Converters;

public class GcodeModeToTooltipConverter : IValueConverter
{
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    )
    {
        if (value is GcodeMode mode)
        {
            return mode switch
            {
                GcodeMode.Corte => "Corte",
                GcodeMode.Contorno => "Contorno",
                GcodeMode.Preenchimento => "Preenchimento",
                _ => "Sem tipo",
            };
        }

        // "Sem tipo" is returned for modes outside those three, such as None, and also for null or
        // non-GcodeMode values, so a string always comes back.
        return "Sem tipo";
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotImplementedException();
}
