/*
 * Maps a GcodeMode to the path of an SVG icon under /Modules/Shared/Assets. The path is returned
 * as plain text, so whatever consumes the binding must resolve it.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Converters;

public class GcodeModeToIconConverter : IValueConverter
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
                GcodeMode.Corte => "/Modules/Shared/Assets/scissors.svg",
                GcodeMode.Preenchimento => "/Modules/Shared/Assets/print.svg",
                GcodeMode.Contorno => "/Modules/Shared/Assets/pen-nib.svg",
                _ => "/Modules/Shared/Assets/layer-group.svg",
            };
        }

        // Unlisted modes and values that are not a GcodeMode, including null, both fall back to
        // the layer-group icon, so this converter never returns null.
        return "/Modules/Shared/Assets/layer-group.svg";
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) => throw new NotImplementedException();
}
