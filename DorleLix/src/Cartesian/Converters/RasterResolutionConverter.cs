/*
 * Turns a RasterResolution into the text of its Description attribute for one-way display
 * bindings. Convert returns null for null, reads the attribute by reflection for a
 * RasterResolution, and throws ArgumentException for any other type. ConvertBack always throws.
 */
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using System;
using System.ComponentModel;
using System.Globalization;

namespace DorleLix.Modules.Cartesian.Converters
{
    public class RasterResolutionConverter : IValueConverter
    {
        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture)
        {
            // The null check comes first, so a null source returns null instead of throwing.
            if (value == null)
                return null;

            // Only a boxed RasterResolution passes. An int or a string with the same value goes to
            // the exception branch.
            if (value is RasterResolution rasterResolution)
                return GetDescription(rasterResolution);
            else
                throw new ArgumentException("Convert:Value must be an enum.");
        }

        public object? ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Obtém a propriedade Description de um valor do enum via reflexão.
        /// </summary>
        /// <param name="resolution">Valor do enum</param>
        /// <returns>Descrição (textual) do valor do enum</returns>
        private static string? GetDescription(RasterResolution resolution)
        {
            var type = typeof(RasterResolution);

            // GetName returns null for a value with no named member, such as (RasterResolution)42.
            // The empty-name fallback makes GetField return null, so that value yields a null
            // description.
            if (type.GetField(
                    name: System.Enum.GetName(type, resolution) ?? "") is not { } fieldInfo)
            {
                return null;
            }

            // The member must carry a DescriptionAttribute. Otherwise the method falls through to
            // the null return below.
            if (Attribute.GetCustomAttribute(
                    element: fieldInfo,
                    attributeType: typeof(DescriptionAttribute)) is DescriptionAttribute
                attribute)
            {
                return attribute.Description;
            }

            return null;
        }
    }
}
