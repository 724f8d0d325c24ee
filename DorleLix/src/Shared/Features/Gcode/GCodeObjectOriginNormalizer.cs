/*
 * Moves a G-code program so that its artwork starts at the machine origin. Normalize first gets
 * the artwork's X and vertical-axis extents from SvgModuleFacade.TryGetGcodeBounds and picks, on
 * each axis, the extreme nearest zero as the origin. FindArtworkLineRange then finds the block of
 * lines that belongs to the artwork, using S spindle values or M3/M4/M5 state.
 * TranslateCoordinates subtracts the origin from the X and vertical-axis words on each line in
 * that block. Finally UpdateFrameComment rewrites a "; Frame:" comment to the new extents. The
 * program is split into lines and joined again with the newline style it already uses.
 */
using System.Text.RegularExpressions;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Features.Gcode;

internal static class GCodeObjectOriginNormalizer
{
    /// <summary>
    /// Tolerance used in three places: deciding that an origin is already zero, deciding that an S
    /// value means the spindle is on, and snapping tiny formatted results to 0.
    /// </summary>
    private const double Epsilon = 0.000001;
    /// <summary>
    /// Captures an optional sign and a decimal such as "-12.5" or ".5" after an X of either case;
    /// replacements always write an uppercase X.
    /// </summary>
    private static readonly Regex XRegex = new(@"X([-+]?[0-9]*\.?[0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SRegex = new(@"S([-+]?[0-9]*\.?[0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches G10, G28, G30, G53 and G92, whose X/Y words set offsets or reference positions
    /// rather than describe a move. These lines are never translated and never mark where the
    /// artwork range starts.
    /// </summary>
    internal static readonly Regex NonMotionCoordinateCommandRegex = new(@"(?:^|\s)G(?:10|28|30|53|92)(?=\s|[XYZ]|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SpindleOffRegex = new(@"(?:^|\s)M0?5(?=\s|S|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// M3, M03, M4 or M04 switch the spindle-on state that is used only when the program has no S
    /// word above zero.
    /// </summary>
    private static readonly Regex SpindleOnRegex = new(@"(?:^|\s)M0?[34](?=\s|S|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static string Normalize(string gcode)
    {
        if (!TryGetArtworkBounds(gcode, out ArtworkBounds bounds))
        {
            return gcode;
        }

        // If both origins are within Epsilon of zero, the artwork already sits at the origin and
        // the text is returned untouched.
        if (Math.Abs(bounds.OriginX) < Epsilon && Math.Abs(bounds.OriginVerticalAxis) < Epsilon)
        {
            return gcode;
        }

        char vertical = Globals.VerticalAxisLetter;
        // Built on every call because the vertical axis letter comes from Globals rather than
        // being fixed.
        Regex verticalRegex = new($@"{vertical}([-+]?[0-9]*\.?[0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Lines are rejoined with a single style, so a file with mixed endings comes back with the
        // detected one only (CRLF wins if present anywhere).
        string newline = DetectNewline(gcode);
        bool hasTrailingNewline = gcode.EndsWith("\r\n", StringComparison.Ordinal) || gcode.EndsWith("\n", StringComparison.Ordinal) || gcode.EndsWith("\r", StringComparison.Ordinal);
        string[] lines = Regex.Split(gcode, "\r\n|\n|\r");
        // Split leaves an empty last element after a final line break; it is dropped here and the
        // newline is appended again after the join, so the output neither gains nor loses a
        // trailing break.
        if (hasTrailingNewline && lines.Length > 0 && lines[^1].Length == 0)
        {
            lines = lines[..^1];
        }

        (int artworkStart, int artworkEnd) = FindArtworkLineRange(lines, verticalRegex);
        // A negative start means no artwork line was found, and nothing is changed.
        if (artworkStart < 0 || artworkEnd < artworkStart)
        {
            return gcode;
        }

        // Worked example: MinX 10 and MaxX 50 give OriginX 10 and offsetX -10, so X10 becomes X0
        // and X50 becomes X40; with MinX -50 and MaxX -10 the offset is +10.
        double offsetX = -bounds.OriginX;
        double offsetVertical = -bounds.OriginVerticalAxis;
        for (int i = artworkStart; i <= artworkEnd; i++)
        {
            lines[i] = TranslateCoordinates(lines[i], vertical, verticalRegex, offsetX, offsetVertical);
        }

        // Runs after the translation and uses the untranslated bounds, because it computes the
        // extents relative to the origin itself.
        UpdateFrameComment(lines, vertical, bounds);
        string normalized = string.Join(newline, lines);
        return hasTrailingNewline ? normalized + newline : normalized;
    }

    private static bool TryGetArtworkBounds(string gcode, out ArtworkBounds bounds)
    {
        bounds = default;
        if (string.IsNullOrWhiteSpace(gcode) ||
            !SvgModuleFacade.TryGetGcodeBounds(gcode, out double minX, out double maxX, out double minY, out double maxY))
        {
            return false;
        }

        bounds = new ArtworkBounds(minX, maxX, minY, maxY);
        return true;
    }

    /// <summary>
    /// Comment-only and blank lines come back unchanged. Otherwise only the text before ';' is
    /// rewritten, and the comment is reattached verbatim. Example with offsetX -10: "G1 X15 Y3 ;
    /// edge" becomes "G1 X5 Y3 ; edge" when the vertical offset is 0.
    /// </summary>
    private static string TranslateCoordinates(string line, char verticalAxis, Regex verticalAxisRegex, double offsetX, double offsetVerticalAxis)
    {
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(";"))
        {
            return line;
        }

        int commentIndex = line.IndexOf(';');
        string code = commentIndex >= 0 ? line[..commentIndex] : line;
        if (NonMotionCoordinateCommandRegex.IsMatch(code))
        {
            return line;
        }

        string suffix = commentIndex >= 0 ? line[commentIndex..] : string.Empty;
        code = XRegex.Replace(code, match => "X" + Format(Parse(match.Groups[1].Value) + offsetX));
        code = verticalAxisRegex.Replace(code, match => $"{verticalAxis}{Format(Parse(match.Groups[1].Value) + offsetVerticalAxis)}");
        return code + suffix;
    }

    /// <summary>
    /// Returns the first and last line indexes of the artwork, or (-1, -1) if none are found. A
    /// coordinate line counts as artwork when the spindle is on and the move is not a G0 travel.
    /// The start is pulled back to the first earlier coordinate move, so the approach to the
    /// artwork is shifted along with it.
    /// </summary>
    internal static (int Start, int End) FindArtworkLineRange(string[] lines, Regex verticalAxisRegex)
    {
        // If any S word outside comments is above zero, the last S value seen decides on/off.
        // Otherwise the code falls back to the M3/M4/M5 state.
        bool hasExplicitSpindleCommand = lines
            .Select(StripComment)
            .SelectMany(line => SRegex.Matches(line).Cast<Match>())
            .Select(match => Parse(match.Groups[1].Value))
            .Any(value => value > Epsilon);
        double currentSpindleValue = 0.0;
        bool legacyArtworkActive = false;
        int firstArtworkLine = -1;
        int lastArtworkLine = -1;
        int firstCoordinateLine = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            // Comments are stripped and the text is uppercased once, so all of the tests below are
            // case-insensitive.
            string upper = StripComment(lines[i]).Trim().ToUpperInvariant();
            if (upper.Length == 0)
            {
                continue;
            }

            // M5 is checked before M3/M4, so a line carrying both leaves the spindle on.
            if (SpindleOffRegex.IsMatch(upper))
            {
                legacyArtworkActive = false;
            }
            if (SpindleOnRegex.IsMatch(upper))
            {
                legacyArtworkActive = true;
            }

            Match spindle = SRegex.Match(upper);
            if (spindle.Success)
            {
                currentSpindleValue = Parse(spindle.Groups[1].Value);
            }

            // Lines without an X or vertical-axis word only update spindle state; they never enter
            // or extend the range.
            if (!XRegex.IsMatch(upper) && !verticalAxisRegex.IsMatch(upper))
            {
                continue;
            }

            // Substring tests: "G00" and "G0" count as travel, while G01/G02/G03 do not; "G1" has
            // no "G0" in it.
            bool isTravelMove = upper.Contains("G0", StringComparison.Ordinal) &&
                                !upper.Contains("G01", StringComparison.Ordinal) &&
                                !upper.Contains("G02", StringComparison.Ordinal) &&
                                !upper.Contains("G03", StringComparison.Ordinal);
            bool activeArtworkCommand = hasExplicitSpindleCommand ? currentSpindleValue > Epsilon : legacyArtworkActive;
            if (!activeArtworkCommand || isTravelMove)
            {
                // Before any artwork, the first coordinate move that is not a G10/G28/G30/G53/G92
                // line is remembered once and never replaced, to become the range start.
                if (firstArtworkLine < 0 && firstCoordinateLine < 0 && !NonMotionCoordinateCommandRegex.IsMatch(upper))
                {
                    firstCoordinateLine = i;
                }
                else if (firstArtworkLine >= 0 && legacyArtworkActive && !NonMotionCoordinateCommandRegex.IsMatch(upper))
                {
                    // After artwork has begun, travel or spindle-off moves still extend the end,
                    // but only while M3/M4 state is on.
                    lastArtworkLine = i;
                }
                continue;
            }

            if (firstArtworkLine < 0)
            {
                firstArtworkLine = firstCoordinateLine >= 0 ? firstCoordinateLine : i;
            }
            lastArtworkLine = i;
        }

        return (firstArtworkLine, lastArtworkLine);
    }

    /// <summary>
    /// Only the first line that exactly matches the "; Frame: X0=… V0=… X1=… V1=…" format (V being
    /// the vertical letter) is rewritten. Its corner is set to 0,0 and the opposite corner to the
    /// signed far extent; if no line matches, nothing is added.
    /// </summary>
    private static void UpdateFrameComment(string[] lines, char verticalAxis, ArtworkBounds bounds)
    {
        double oppositeX = GetOppositeCoordinate(bounds.MinX, bounds.MaxX, bounds.OriginX);
        double oppositeVertical = GetOppositeCoordinate(bounds.MinVerticalAxis, bounds.MaxVerticalAxis, bounds.OriginVerticalAxis);
        Regex frameRegex = new($@"^\s*;\s*Frame:\s*X0=[-+]?[0-9]*\.?[0-9]+\s+{verticalAxis}0=[-+]?[0-9]*\.?[0-9]+\s+X1=[-+]?[0-9]*\.?[0-9]+\s+{verticalAxis}1=[-+]?[0-9]*\.?[0-9]+\s*$", RegexOptions.IgnoreCase);
        for (int i = 0; i < lines.Length; i++)
        {
            if (frameRegex.IsMatch(lines[i]))
            {
                lines[i] = $"; Frame: X0=0 {verticalAxis}0=0 X1={Format(oppositeX)} {verticalAxis}1={Format(oppositeVertical)}";
                return;
            }
        }
    }

    /// <summary>
    /// Returns the signed distance from the origin to the bound farther from it, with ties going to
    /// min. Example: min 10, max 50, origin 10 gives 0 versus 40, so 40; min -50, max -10, origin
    /// -10 gives -40.
    /// </summary>
    private static double GetOppositeCoordinate(double min, double max, double origin)
    {
        double minDistance = min - origin;
        double maxDistance = max - origin;
        return Math.Abs(minDistance) >= Math.Abs(maxDistance) ? minDistance : maxDistance;
    }

    private static string StripComment(string line)
    {
        int commentIndex = line.IndexOf(';');
        return commentIndex >= 0 ? line[..commentIndex] : line;
    }

    private static double Parse(string value) => double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to at most three decimals with no trailing zeros, for example 12.3456 to "12.346" and
    /// 4.0 to "4". Values within Epsilon of zero are set to 0 first so they print as "0".
    /// </summary>
    private static string Format(double value)
    {
        if (Math.Abs(value) < Epsilon)
        {
            value = 0;
        }
        return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks CRLF before the bare LF or CR it contains. Text with no line break falls back to the
    /// platform newline.
    /// </summary>
    private static string DetectNewline(string content)
    {
        if (content.Contains("\r\n", StringComparison.Ordinal))
        {
            return "\r\n";
        }
        if (content.Contains('\n'))
        {
            return "\n";
        }
        if (content.Contains('\r'))
        {
            return "\r";
        }
        return Environment.NewLine;
    }

    /// <summary>
    /// On each axis the origin is whichever extreme has the smaller magnitude, and ties go to the
    /// minimum. Example: Min -5 and Max 5 give -5; Min 20 and Max 80 give 20.
    /// </summary>
    private readonly record struct ArtworkBounds(double MinX, double MaxX, double MinVerticalAxis, double MaxVerticalAxis)
    {
        internal double OriginX => Math.Abs(MinX) <= Math.Abs(MaxX) ? MinX : MaxX;

        internal double OriginVerticalAxis => Math.Abs(MinVerticalAxis) <= Math.Abs(MaxVerticalAxis) ? MinVerticalAxis : MaxVerticalAxis;
    }
}
