/*
 * Shared helpers for raster and G-code settings. They cover enums whose Description attributes
 * supply display text through ObterDescricao, conversions between line spacing in millimetres and
 * DPI, fill-angle normalisation, a per-pixel burn test and a fixed preview colour per G-code mode.
 * All members are static, and the only state is read-only tables.
 */
using SkiaSharp;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter
{
    public class GCodeCommon
    {
        /// <summary>
        /// Through LineSpacingMmToDpi this spacing corresponds to 25.4 / 0.01 = 2540 DPI.
        /// </summary>
        public const float MinFillingLineSpacingMm = 0.01f;

        /// <summary>
        /// Holds all five RasterMode values in an order that differs from the enum declaration, so
        /// a position in this list is not the enum's integer value.
        /// </summary>
        public static readonly IReadOnlyList<RasterMode> FillingTypeOptions = new List<RasterMode>
        {
            RasterMode.PretoEBranco,
            RasterMode.PapelDeJornal,
            RasterMode.MeioTom,
            RasterMode.EscalaDeCinza,
            RasterMode.Stucki
        };

        /// <summary>
        /// Enum.IsDefined accepts only the declared integers 0 to 4, so 4 gives PapelDeJornal and 7
        /// gives the fallback.
        /// </summary>
        public static RasterMode ParseRasterMode(int value, RasterMode fallback)
        {
            return Enum.IsDefined(typeof(RasterMode), value) ? (RasterMode)value : fallback;
        }

        /// <summary>
        /// Divides 25.4 mm per inch by the preset DPI; for example, Media gives 25.4 / 254 = 0.1
        /// mm. Customizado has no preset, so it returns null.
        /// </summary>
        public static float? GetPresetLineSpacingMm(RasterResolution resolution)
        {
            var R = 25.4f;

            return resolution switch
            {
                RasterResolution.MuitoBaixa => R / 50,      // 50 DPI
                RasterResolution.Baixa => R / 191,     // 191 DPI
                RasterResolution.Media => R / 254,      // 254 DPI
                RasterResolution.Alta => R / 381,      // 381 DPI
                RasterResolution.MuitoAlta => R / 508,     // 508 DPI
                _ => null
            };
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so negative results are shifted up: -30 becomes 150, and
        /// 200 becomes 20. A fill line and its reverse share one direction, so results lie from 0
        /// up to but excluding 180.
        /// </summary>
        public static float NormalizeFillAngleDeg(float angleDeg)
        {
            var normalized = angleDeg % 180.0f;
            return normalized < 0 ? normalized + 180.0f : normalized;
        }

        /// <summary>
        /// Only PretoEBranco mode can burn, and fully transparent pixels never do. Gray is the
        /// integer mean of the channels: red 200, green 100 and blue 30 give 330 / 3 = 110, which
        /// burns at threshold 128.
        /// </summary>
        public static bool IsBurnPixel(byte blue, byte green, byte red, byte alpha, int threshold, RasterMode mode)
        {
            if (alpha == 0 || mode != RasterMode.PretoEBranco)
                return false;

            byte gray = (byte)((red + green + blue) / 3);
            return gray <= (byte)threshold;
        }

        /// <summary>
        /// Inverts the preset conversion with rounding, so 0.1 mm gives 254 DPI and the Baixa
        /// spacing 25.4 / 191 rounds back to 191.
        /// </summary>
        public static int LineSpacingMmToDpi(float lineSpacingMm)
        {
            float mm_per_pol = 25.4f;
            return (int)Math.Round(mm_per_pol / lineSpacingMm);
        }

        public enum GcodeMode
        {
            [Description("Corte")]
            Corte,
            [Description("Preenchimento")]
            Preenchimento,
            [Description("Contorno")]
            Contorno,
            [Description("Sem modo")]
            None
        }

        public enum GcodeTravelMode
        {
            [Description("Absoluta - G90")]
            Absolute,
            [Description("Relativa - G91")]
            Relative
        }

        public enum GcodeLineMode
        {
            [Description("Reta - G0 e G1")]
            Straight,
            [Description("Sentido horário - G2")]
            Clockwise,
            [Description("Sentido anti-horário - G3")]
            Counterclockwise
        }

        public enum RasterResolution
        {
            [Description("Muito Baixa")]
            MuitoBaixa,
            [Description("Baixa")]
            Baixa,
            [Description("Média")]
            Media,
            [Description("Alta")]
            Alta,
            [Description("Muito Alta")]
            MuitoAlta,
            [Description("Customizado")]
            Customizado
        }

        public enum RasterMode
        {
            [Description("Preto e branco")]
            PretoEBranco,
            [Description("Meio tom")]
            MeioTom,
            [Description("Escala de cinza")]
            EscalaDeCinza,
            [Description("Stucki")]
            Stucki,
            [Description("Papel de jornal")]
            PapelDeJornal
        }

        /// <summary>
        /// Finds the member field by name and returns its Description. A value with no named
        /// member, such as (RasterMode)9, has no field and returns "9". A member without the
        /// attribute returns its name.
        /// </summary>
        public static string ObterDescricao(Enum valorEnum)
        {
            FieldInfo? field = valorEnum.GetType().GetField(valorEnum.ToString());
            if (field == null)
            {
                return valorEnum.ToString();
            }

            DescriptionAttribute? attribute = (DescriptionAttribute?)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            if (attribute != null)
            {
                return attribute.Description;
            }

            return valorEnum.ToString();
        }

        public class GcodeModeColorMapper
        {
            private static Dictionary<GcodeMode, SKColor> colorMap = new Dictionary<GcodeMode, SKColor>
            {
                { GcodeMode.Corte, SKColors.Red },
                { GcodeMode.Preenchimento, SKColors.Black },
                { GcodeMode.Contorno, SKColors.Magenta },
                { GcodeMode.None, SKColors.Gray }
            };

            /// <summary>
            /// Every GcodeMode member has an entry, so the gray fallback is reached only by values
            /// cast from undefined integers.
            /// </summary>
            public static SKColor GetColor(GcodeMode mode)
            {
                if (colorMap.ContainsKey(mode))
                    return colorMap[mode];
                else
                    return SKColors.Gray; // Cor padrão para modos não definidos
            }
        }
    }
}
