/*
 * Turns a RasterMode into the text of its Description attribute for display. Null passes through
 * as null, and a value that is not a RasterMode throws ArgumentException. The lookup uses
 * reflection on the enum field, and converting back throws NotImplementedException.
 */
using Avalonia.Data.Converters;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using System;
using System.ComponentModel;
using System.Globalization;

namespace DorleLix.Modules.Cartesian.Converters
{
    public class RasterModeConverter : IValueConverter
    {
        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture)
        {
            // Null is handled before the type test, so an unset source does not trigger the
            // exception below.
            if (value == null)
                return null;

            // A boxed RasterMode of any numeric value matches here, including values with no named
            // member.
            if (value is RasterMode rasterMode)
                return GetDescription(rasterMode);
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
        /// <param name="mode">Valor do enum</param>
        /// <returns>Descrição (textual) do valor do enum</returns>
        private static string? GetDescription(RasterMode mode)
        {
            var type = typeof(RasterMode);

            // For an unnamed value, GetName gives null. The empty-string fallback matches no
            // field, so GetField fails and the method returns null.
            if (type.GetField(
                    name: System.Enum.GetName(type, mode) ?? "") is not { } fieldInfo)
            {
                return null;
            }

            // A member without a Description attribute returns null as well, so the bound text is
            // empty rather than the member name.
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
