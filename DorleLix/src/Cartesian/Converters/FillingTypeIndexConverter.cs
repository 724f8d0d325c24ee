/*
 * Maps a RasterMode to a ComboBox index and back, using the fixed order of the Items array instead
 * of the enum's numeric values. A RasterMode missing from the array, or a value of another type,
 * becomes index 0. An index outside the array becomes the first item.
 */
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using System;
using System.Globalization;

namespace DorleLix.Modules.Cartesian.Converters
{
    // Ordem do ComboBox (independente da ordem do enum, por segurança)
    public class FillingTypeIndexConverter : IValueConverter
    {
        /// <summary>
        /// The position in this array is the index exchanged with the binding, so PretoEBranco is 0
        /// and EscalaDeCinza is 1.
        /// </summary>
        private static readonly RasterMode[] Items =
        {
            RasterMode.PretoEBranco,
            RasterMode.EscalaDeCinza
        };

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is RasterMode rm)
            {
                int idx = Array.IndexOf(Items, rm);
                return idx >= 0 ? idx : 0;
            }
            return 0;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // O ComboBox usa o índice selecionado. Convertendo para RasterMode.
            if (value is int i)
            {
                if (i >= 0 && i < Items.Length)
                    return Items[i];
            }
            return Items[0];
        }
    }
}
