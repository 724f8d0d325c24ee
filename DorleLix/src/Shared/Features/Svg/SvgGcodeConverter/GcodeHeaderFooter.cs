/*
 * Splits a generated G-code program into body, header and footer, then rebuilds it with a frame
 * comment line, a header chosen by the dynamic-acceleration setting, and a footer that returns to
 * origin on Y or on a rotary axis. The constructor strips any known header and footer from the
 * input once. AppendHeaderFooter then parses that body with the supplied parser to compute the
 * frame bounds and stores the assembled program in FullGcode. Number formatting in both steps
 * relies on the thread culture that the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter
{
    public class GCodeHeaderFooter
    {
        public string Original { get; private set; }
        public string FullGcode { get; private set; } = string.Empty;
        public string FrameHeader { get; private set; }
        public string FrameCoords { get; private set; } = string.Empty;
        public string DefaultHeader { get; private set; }
        public string DynamicAccelerationHeader { get; private set; }
        public string Body { get; private set; }
        public string FooterY { get; private set; }
        public string FooterZ { get; private set; }
        public GCodeParser GcodeParser { get; private set; }

        // Construtor
        public GCodeHeaderFooter(string gcode, GCodeParser gcodeParser)
        {
            // Runs first so that numbers formatted later on this thread use '.' as the decimal
            // separator, whatever the system locale.
            SetCustomCulture();
            Original = gcode;
            DefaultHeader = ";***** TelraVik - SVGConverter\t*****\r\n"
                + ";***** laser-vendor.example\t\t\t\t\t*****\r\n"
                + "M05 S0\nM8\nG90\nG21";
            DynamicAccelerationHeader = $"{DefaultHeader}\nM21";
            FooterY = "\nM05 S0\nG1 F5000\nG1 X0 Y0";
            FooterZ = RotaryFooter('Z');
            // Must come after the header and footer strings are assigned, because
            // RemoveHeaderFooter searches the original text for them.
            Body = RemoveHeaderFooter();
            FrameHeader = "; Frame: ";
            GcodeParser = gcodeParser;
        }

        // Métodos
        public string GetOriginal() => Original;
        public string GetBody() => Body;
        public string GetFullGcode() => FullGcode;
        public string GetFrameHeader() => FrameHeader;
        public string GetFrameCoords() => FrameCoords;

        /// <summary>
        /// Reads the rotary and acceleration settings at call time, so calling it again after they
        /// change rebuilds the frame, header, footer and FullGcode.
        /// </summary>
        public string AppendHeaderFooter()
        {
            bool rotaryAxisEnabled = Globals.IsRotaryAxisEnabled;
            char rotaryAxis = Globals.RotaryAxisLetter;
            FrameCoords = CalculateFrameCoords(GcodeParser, rotaryAxisEnabled, rotaryAxis);
            var sb = new StringBuilder();

            var frame = this.FrameHeader + this.FrameCoords;
            var header = Globals.GCodeSettings.AceleracaoDinamica
                ? DynamicAccelerationHeader
                : DefaultHeader;
            var footer = rotaryAxisEnabled ? RotaryFooter(rotaryAxis) : FooterY;

            // Order is frame comment, header, body, footer; FrameCoords already ends in '\n', so
            // an empty line follows the frame line.
            sb.AppendLine(frame);
            sb.AppendLine(header);
            sb.AppendLine(Body);
            sb.AppendLine(footer);
            FullGcode = sb.ToString();
            return FullGcode;
        }

        /// <summary>
        /// The body is the text between the end of the header and the start of the footer; if
        /// either one is not found, the whole original text is returned unchanged.
        /// </summary>
        public string RemoveHeaderFooter()
        {
            int startIndex = -1;
            int endIndex = -1;
            // The dynamic header is checked first because it begins with the default header;
            // testing the default one first would leave "\nM21" at the start of the body.
            if (Original.Contains(DynamicAccelerationHeader))
            {
                startIndex = Original.IndexOf(DynamicAccelerationHeader) + DynamicAccelerationHeader.Count();
            }
            else if (Original.Contains(DefaultHeader))
            {
                startIndex = Original.IndexOf(DefaultHeader) + DefaultHeader.Count();
            }

            if (Original.Contains(FooterY))
            {
                endIndex = Original.IndexOf(FooterY);
            }
            else if (Original.Contains(FooterZ))
            {
                endIndex = Original.IndexOf(FooterZ);
            }

            return startIndex >= 0 && endIndex >= 0
                ? Original.Substring(startIndex, endIndex - startIndex)
                : Original;
        }

        /// <summary>
        /// Example: 'a' yields "\nM05 S0\nG1 F5000\nG1 X0 A0", which sets S0 and returns X and the
        /// rotary axis to zero at F5000.
        /// </summary>
        public static string RotaryFooter(char rotaryAxis) =>
    "\nM05 S0\nG1 F5000\n" +
    $"G1 X0 {char.ToUpperInvariant(rotaryAxis)}0";

        public string CalculateFrameCoords(
    GCodeParser         gParser,
    bool                rotaryAxisEnabled = false,          // false = Y0/Y1, true = Z0/Z1/A0/A1…
    char                rotaryAxis        = 'Z')
{
    try
    {
        List<PreviewLine> lines = gParser.Parse(Body);

        // Only parsed lines whose mode is not None count toward the bounds.
        float xMax = lines.Where(p => p.mode != GCodeCommon.GcodeMode.None).Max(p => p.posX);
        float xMin = lines.Where(p => p.mode != GCodeCommon.GcodeMode.None).Min(p => p.posX);
        // Y values are negated, so yMax holds minus the largest posY and is never above yMin: for
        // posY between 2 and 10, yMin is -2 and yMax is -10.
        float yMax = -lines.Where(p => p.mode != GCodeCommon.GcodeMode.None).Max(p => p.posY);
        float yMin = -lines.Where(p => p.mode != GCodeCommon.GcodeMode.None).Min(p => p.posY);

        // ---------- Formata o frame ----------
        string frameBase;
        // The floats are interpolated with the current thread culture, which the constructor set
        // to use '.' on its thread.
        if (rotaryAxisEnabled)
            frameBase = $"X0={xMin} {char.ToUpperInvariant(rotaryAxis)}0={yMin} X1={xMax} {char.ToUpperInvariant(rotaryAxis)}1={yMax}\n";
        else
            frameBase = $"X0={xMin} Y0={yMin} X1={xMax} Y1={yMax}\n";

        return frameBase;
    }
    catch (Exception)
    {
        // Any failure, such as Max over a body with no movement lines, yields an all-zero frame
        // that uses Y labels even when a rotary axis is enabled.
        return "X0=0 Y0=0 X1=0 Y1=0\n";
    }
}

        /// <summary>
        /// Clones the culture so that only the decimal separator changes; the change applies to the
        /// calling thread alone.
        /// </summary>
        private void SetCustomCulture()
        {
            // Cria uma cópia da atual CurrentCulture
            CultureInfo customCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            // Modifica o separador de números decimais
            customCulture.NumberFormat.NumberDecimalSeparator = ".";
            // Define a versão customizada como CurrentCulture
            Thread.CurrentThread.CurrentCulture = customCulture;
        }
    }
}
