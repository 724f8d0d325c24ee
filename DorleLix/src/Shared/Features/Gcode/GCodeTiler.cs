/*
 * Repeats the artwork block of a laser G-code program across a grid of rows and columns, and can
 * reverse that. Tile first calls TryUntile so any earlier tiling is removed, and it rejects
 * relative moves and unsupported coordinate commands. It then finds the artwork lines, measures
 * their burned extent with TryGetArtworkBounds, and writes the preamble, a header holding the grid
 * and the original frame line, one marked copy of the body per cell, an end marker and the
 * remaining lines. Every copy after the first is shifted by Translate, once
 * TryMakeFirstMoveSelfContained has given its first move explicit coordinates. TryUntile uses the
 * header, tile markers and end marker to keep only the first copy and restore the recorded frame,
 * and both directions keep the input's line endings.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Features.Gcode;

public static class GCodeTiler
{
    /// <summary>
    /// Upper limit on rows times columns; Tile checks the product in long arithmetic before it uses
    /// it.
    /// </summary>
    public const int MaxTiles = 2500;
    /// <summary>
    /// Cap on the estimated output length, which is the body length times the tile count plus the
    /// length of the working text.
    /// </summary>
    public const int MaxOutputCharacters = 50_000_000;
    /// <summary>
    /// Opens each copy; TryUntile finds copy boundaries by this prefix between the header and the
    /// end marker.
    /// </summary>
    public const string TileMarkerPrefix = ";***** Ladrilho ";

    /// <summary>
    /// Its presence alone makes IsTiled true, and the line that starts with it is parsed by
    /// InfoRegex for the grid.
    /// </summary>
    private const string InfoPrefix = ";***** Replicacao em ladrilhos:";
    /// <summary>
    /// Records the untouched frame line, or NoFrame when the preamble had none, so TryUntile can
    /// put it back.
    /// </summary>
    private const string FrameOriginalPrefix = ";***** Frame original:";
    private const string EndMarker = ";***** Fim dos ladrilhos *****";
    private const string NoFrame = "(nenhum)";
    private const string LayerHeaderPrefix = ";***** Nome Camada:";
    /// <summary>
    /// Tolerance for laser power, arc sweep and near-zero numbers in FormatNumber.
    /// </summary>
    private const double Epsilon = 0.000001d;

    /// <summary>
    /// Reads rows, columns and gap from the header that Tile writes; the gap pattern accepts no
    /// sign or exponent, and FormatNumber writes neither for a non-negative gap.
    /// </summary>
    private static readonly Regex InfoRegex = new(
        @"Replicacao em ladrilhos:\s*(?<rows>\d+)\s*x\s*(?<cols>\d+)\s*\|\s*Vao:\s*(?<gap>[0-9]+(?:\.[0-9]+)?)\s*mm",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a frame comment such as '; Frame: X0=1 Y0=2 X1=3 Y1=4', capturing the four numbers
    /// and the letter of the second axis, which need not be Y.
    /// </summary>
    private static readonly Regex FrameRegex = new(
        @"^(?<prefix>\s*;\s*Frame:\s*X0=)(?<x0>[-+]?[0-9]*\.?[0-9]+)(?<mid>\s+)(?<vaxis>[A-Za-z])0=(?<v0>[-+]?[0-9]*\.?[0-9]+)(?<mid2>\s+X1=)(?<x1>[-+]?[0-9]*\.?[0-9]+)(?<mid3>\s+)[A-Za-z]1=(?<v1>[-+]?[0-9]*\.?[0-9]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds G91 or G091 when it is not part of a longer word, because Translate adds offsets to
    /// coordinate values, and that places copies correctly only for absolute moves.
    /// </summary>
    private static readonly Regex RelativeModeRegex = new(
        @"(?<![0-9A-Z])G0*91(?![0-9])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // G0/G00 through G3/G03. Linear and arc motion; excludes G90/G91.
    private static readonly Regex MotionWordRegex = new(
        @"(?<![0-9A-Z.])G0*([0-3])(?![0-9])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the number after the first X on a line; callers strip comments first so text after
    /// ';' is not read.
    /// </summary>
    private static readonly Regex XWordRegex = new(
        @"X([-+]?[0-9]*\.?[0-9]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SValueRegex = new(
        @"S([-+]?[0-9]*\.?[0-9]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// M5 or M05 as its own word, followed by whitespace, an S word or the end of the line.
    /// </summary>
    private static readonly Regex SpindleOffRegex = new(
        @"(?:^|\s)M0?5(?=\s|S|$)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SpindleOnRegex = new(
        @"(?:^|\s)M0?[34](?=\s|S|$)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex FeedRegex = new(
        @"F([-+]?[0-9]*\.?[0-9]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The axis words Translate rewrites; lower case is accepted, but only X and the vertical axis
    /// change value.
    /// </summary>
    private static readonly Regex AxisWordRegex = new(
        @"([XYZxyz])([-+]?[0-9]*\.?[0-9]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True when the G-code carries a tiling header written by <see cref="Tile"/>.</summary>
    public static bool IsTiled(string? gcode)
    {
        // Only the header prefix is checked, so a program that has the header but lacks valid
        // markers still counts as tiled, and TryUntile then reports failure.
        return !string.IsNullOrEmpty(gcode)
               && gcode.Contains(InfoPrefix, StringComparison.Ordinal);
    }

    /// <summary>The tiling recorded in the header, or <c>null</c> for single-image G-code.</summary>
    public static GCodeTileLayout? ReadLayout(string? gcode)
    {
        if (!IsTiled(gcode))
        {
            return null;
        }

        // Lines are trimmed at the start so an indented header is still found.
        foreach (var line in SplitLines(gcode!))
        {
            var trimmed = line.TrimStart();
            if (!trimmed.StartsWith(InfoPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Only the first header line is examined; if it does not match, the result is null and
            // no further line is searched.
            var match = InfoRegex.Match(trimmed);
            if (!match.Success)
            {
                return null;
            }

            return new GCodeTileLayout(
                int.Parse(match.Groups["rows"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["cols"].Value, CultureInfo.InvariantCulture),
                double.Parse(match.Groups["gap"].Value, CultureInfo.InvariantCulture));
        }

        return null;
    }

    /// <summary>
    /// Removes the tiling and returns the original image. G-code without tiling, or tiled G-code
    /// without a rebuildable artwork block, is returned unchanged.
    /// </summary>
    public static string Untile(string? gcode)
    {
        // When TryUntile fails, the input is returned as is; a null input yields null.
        return TryUntile(gcode, out var untiled) ? untiled! : gcode!;
    }

    /// <summary>
    /// Replaces any tiling with a new grid of copies of the original artwork, spaced by the
    /// artwork size plus the gap. A 1 x 1 grid removes the tiling.
    /// </summary>
    public static GCodeTileResult Tile(string? gcode, int rows, int columns, double gapMm)
    {
        // The requested layout is reported in every result, failures included.
        var requestedLayout = new GCodeTileLayout(rows, columns, gapMm);

        // Rejects grids under 1 x 1, negative or non-finite gaps, and more than MaxTiles cells;
        // the product is taken as long so that, for example, 100000 x 100000 cannot wrap around
        // int.
        if (rows < 1 || columns < 1 || gapMm < 0 || double.IsNaN(gapMm) || double.IsInfinity(gapMm)
            || (long)rows * columns > MaxTiles)
        {
            return Fail(GCodeTileFailure.InvalidGrid, gcode, requestedLayout);
        }

        // Any existing tiling is removed first, so tiling an already tiled program replaces its
        // grid instead of nesting copies; a tiled program whose markers cannot be found fails
        // here.
        if (!TryUntile(gcode, out var working))
        {
            return Fail(GCodeTileFailure.BrokenTiling, gcode, requestedLayout);
        }

        // A 1 x 1 grid returns the untiled text with zero artwork size, which is how tiling is
        // removed.
        if (rows * columns == 1)
        {
            return new GCodeTileResult(GCodeTileFailure.None, working!, requestedLayout, 0, 0);
        }

        // Reached only for null input, since TryUntile hands back the input unchanged when it is
        // not tiled.
        if (working is null)
        {
            return Fail(GCodeTileFailure.NoArtwork, gcode, requestedLayout);
        }

        // The newline style and whether the text ends in a newline are captured so the output
        // keeps the input's line endings.
        var newline = DetectNewline(working!);
        var hadTrailingNewline = EndsWithNewline(working!);
        var lines = SplitLines(working!);
        // This letter decides which coordinate besides X is measured, shifted and grown in the
        // frame.
        var verticalAxis = Globals.VerticalAxisLetter;
        var verticalRegex = VerticalAxisRegex(verticalAxis);

        // Every line is checked, before and after the artwork too; a single relative-mode word or
        // matching coordinate command rejects the whole program.
        foreach (var line in lines)
        {
            // Stripping comments and upper-casing means lower-case words are caught and
            // commented-out words are ignored.
            var code = StripComment(line).ToUpperInvariant();
            if (RelativeModeRegex.IsMatch(code))
            {
                return Fail(GCodeTileFailure.RelativeMoves, gcode, requestedLayout);
            }

            if (GCodeObjectOriginNormalizer.NonMotionCoordinateCommandRegex.IsMatch(code))
            {
                return Fail(GCodeTileFailure.UnsupportedCoordinateCommand, gcode, requestedLayout);
            }
        }

        // The returned range is inclusive at both ends; a negative start or an end before the
        // start means no artwork.
        var (start, end) = GCodeObjectOriginNormalizer.FindArtworkLineRange(lines.ToArray(), verticalRegex);
        if (start < 0 || end < start)
        {
            return Fail(GCodeTileFailure.NoArtwork, gcode, requestedLayout);
        }

        // The layer header preceding the artwork is copied to every repetition too.
        var bodyStart = start;
        // Searches from the top for the first layer header at or before start; if one exists, the
        // body begins there, so every line between that header and the artwork is copied too.
        for (var i = 0; i <= start; i++)
        {
            if (lines[i].TrimStart().StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
            {
                bodyStart = i;
                break;
            }
        }

        // Trailing laser-off and blank lines belong to the body.
        var bodyEnd = end;
        while (bodyEnd + 1 < lines.Count && IsLaserOffOrBlank(lines[bodyEnd + 1]))
        {
            bodyEnd++;
        }

        // body holds the inclusive range from bodyStart to bodyEnd.
        var body = lines.GetRange(bodyStart, bodyEnd - bodyStart + 1);

        // Bounds come only from burning moves inside the body; finding none means there is nothing
        // to repeat.
        if (!TryGetArtworkBounds(lines, bodyStart, bodyEnd, verticalRegex, out var minX, out var maxX, out var minV, out var maxV))
        {
            return Fail(GCodeTileFailure.NoArtwork, gcode, requestedLayout);
        }

        // The step between copies is artwork size plus gap: a 20 x 10 mm artwork with a 5 mm gap
        // gives steps of 25 mm in X and 15 mm on the vertical axis.
        var artworkWidth = maxX - minX;
        var artworkHeight = maxV - minV;
        var stepX = artworkWidth + gapMm;
        var stepV = artworkHeight + gapMm;

        var total = rows * columns;
        // Counts one newline per line; the size check multiplies in long so a large body times
        // many tiles cannot overflow.
        var bodyLength = body.Sum(line => line.Length + newline.Length);
        if ((long)bodyLength * total + working!.Length > MaxOutputCharacters)
        {
            return Fail(GCodeTileFailure.TooLarge, gcode, requestedLayout);
        }

        // Only this copy list receives the completed first move; the first tile reuses the
        // original body lines unchanged.
        var bodyCopy = new List<string>(body);
        // Fails when the first body move lacks X or the vertical coordinate and no earlier line
        // supplies it, since a shifted copy would then start from an unknown point.
        if (!TryMakeFirstMoveSelfContained(lines, bodyStart, bodyEnd, bodyCopy, verticalAxis, verticalRegex))
        {
            return Fail(GCodeTileFailure.AmbiguousStart, gcode, requestedLayout);
        }

        // Capacity estimate is the input plus one more body for each extra tile, plus room for the
        // marker lines.
        var output = new StringBuilder(working.Length + bodyLength * (total - 1) + 1024);
        string? frameLine = null;

        // Preamble, with the frame grown to cover every repetition.
        for (var i = 0; i < bodyStart; i++)
        {
            var line = lines[i];
            // Only the first frame line in the preamble is grown and recorded; later frame lines
            // are copied as they are.
            if (frameLine is null && FrameRegex.IsMatch(line))
            {
                frameLine = line.Trim();
                // X grows by columns minus one steps and the vertical axis by rows minus one
                // steps; with 3 columns at a 25 mm step the frame widens by 50 mm.
                line = GrowFrame(line, (columns - 1) * stepX, (rows - 1) * stepV);
            }

            output.Append(line).Append(newline);
        }

        // InfoRegex reads rows, columns and gap back from this line, so their order and format
        // must stay as written; the step is informational.
        output.Append(InfoPrefix).Append(' ')
            .Append(rows.ToString(CultureInfo.InvariantCulture)).Append(" x ")
            .Append(columns.ToString(CultureInfo.InvariantCulture)).Append(" | Vao: ")
            .Append(FormatNumber(gapMm)).Append(" mm | Passo: ")
            .Append(FormatNumber(stepX)).Append(" x ")
            .Append(FormatNumber(stepV)).Append(" mm *****").Append(newline);
        // The trimmed original frame line is stored so TryUntile can restore it; NoFrame marks
        // that the preamble had none.
        output.Append(FrameOriginalPrefix).Append(' ')
            .Append(frameLine ?? NoFrame).Append(" *****").Append(newline);

        var index = 0;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                index++;
                // One marker per cell, numbered row by row from 1 to total; TryUntile relies only
                // on the prefix.
                output.Append(TileMarkerPrefix)
                    .Append(index.ToString(CultureInfo.InvariantCulture)).Append(" de ")
                    .Append(total.ToString(CultureInfo.InvariantCulture)).Append(" (linha ")
                    .Append((row + 1).ToString(CultureInfo.InvariantCulture)).Append(", coluna ")
                    .Append((column + 1).ToString(CultureInfo.InvariantCulture)).Append(") *****").Append(newline);

                if (row == 0 && column == 0)
                {
                    // The first repetition is the original artwork itself, untouched.
                    foreach (var line in body)
                    {
                        output.Append(line).Append(newline);
                    }
                }
                else
                {
                    // Columns shift toward positive X and rows toward negative vertical values, so
                    // row 2, column 3 with steps of 25 and 15 moves by X+50 and vertical -15.
                    var dx = column * stepX;
                    var dv = -row * stepV;
                    foreach (var line in bodyCopy)
                    {
                        output.Append(Translate(line, dx, dv, verticalAxis)).Append(newline);
                    }
                }
            }
        }

        // The end marker lets TryUntile find where the copies stop.
        output.Append(EndMarker).Append(newline);

        // Lines after the body follow once, after all copies.
        for (var i = bodyEnd + 1; i < lines.Count; i++)
        {
            output.Append(lines[i]).Append(newline);
        }

        var result = output.ToString();
        // Every appended line ends with a newline, so the last one is removed when the input had
        // none.
        if (!hadTrailingNewline && result.EndsWith(newline, StringComparison.Ordinal))
        {
            result = result[..^newline.Length];
        }

        // Success reports the measured burned extent of the artwork, not the frame size.
        return new GCodeTileResult(GCodeTileFailure.None, result, requestedLayout, artworkWidth, artworkHeight);
    }

    /// <summary>
    /// Scans the program once to decide how laser-on is judged, then replays modal X, vertical, S
    /// and spindle state from the first line, widening the bounds only for burning, non-rapid moves
    /// inside the body.
    /// </summary>
    private static bool TryGetArtworkBounds(
        List<string> lines,
        int bodyStart,
        int bodyEnd,
        Regex verticalRegex,
        out double minX,
        out double maxX,
        out double minV,
        out double maxV)
    {
        minX = minV = double.MaxValue;
        maxX = maxV = double.MinValue;

        // If any S word anywhere, even after the body, is above Epsilon, burning is judged by the
        // current S value; otherwise it is judged by whether M3 or M4 was seen after the last M5.
        var power = false;
        foreach (var line in lines)
        {
            foreach (Match match in SValueRegex.Matches(StripComment(line)))
            {
                if (Parse(match.Groups[1].Value) > Epsilon)
                {
                    power = true;
                    break;
                }
            }

            if (power)
            {
                break;
            }
        }

        double? x = null;
        double? v = null;
        var power_ = 0d;
        var spindleOn = false;
        var found = false;

        for (var i = 0; i <= bodyEnd; i++)
        {
            var code = StripComment(lines[i]).Trim().ToUpperInvariant();
            if (code.Length == 0)
            {
                continue;
            }

            // Off is checked before on, so a line containing both leaves the spindle counted as
            // on.
            if (SpindleOffRegex.IsMatch(code))
            {
                spindleOn = false;
            }

            if (SpindleOnRegex.IsMatch(code))
            {
                spindleOn = true;
            }

            // Only the first S word on a line becomes the current power.
            var sMatch = SValueRegex.Match(code);
            if (sMatch.Success)
            {
                power_ = Parse(sMatch.Groups[1].Value);
            }

            var xMatch = XWordRegex.Match(code);
            var vMatch = verticalRegex.Match(code);
            // A line with no X or vertical word moves nothing, so it is skipped after its state
            // words are read.
            if (!xMatch.Success && !vMatch.Success)
            {
                continue;
            }

            // The previous position is kept so a burning move also adds its start point to the
            // bounds.
            var previousX = x;
            var previousV = v;

            if (xMatch.Success)
            {
                x = Parse(xMatch.Groups[1].Value);
            }

            if (vMatch.Success)
            {
                v = Parse(vMatch.Groups[1].Value);
            }

            // Judged from the words on this line only: it contains G0 but none of G01, G02 or G03,
            // so a G1 line or a line with no G word is not rapid.
            var rapid = code.Contains("G0", StringComparison.Ordinal)
                        && !code.Contains("G01", StringComparison.Ordinal)
                        && !code.Contains("G02", StringComparison.Ordinal)
                        && !code.Contains("G03", StringComparison.Ordinal);
            var beaming = power ? power_ > Epsilon : spindleOn;

            // Both coordinates must be known; until an X and a vertical value have been seen,
            // nothing can be measured.
            if (i < bodyStart || rapid || !beaming || x is null || v is null)
            {
                continue;
            }

            minX = Math.Min(minX, x.Value);
            maxX = Math.Max(maxX, x.Value);
            minV = Math.Min(minV, v.Value);
            maxV = Math.Max(maxV, v.Value);
            found = true;

            if (previousX is { } px && previousV is { } pv)
            {
                minX = Math.Min(minX, px);
                maxX = Math.Max(maxX, px);
                minV = Math.Min(minV, pv);
                maxV = Math.Max(maxV, pv);

                // An arc also reaches the axis extremes it sweeps past between its end points.
                var motion = MotionWordRegex.Match(code);
                // The end points alone miss the bulge of an arc, so IncludeArcExtent adds any axis
                // extreme that lies inside the sweep.
                if (motion.Success && motion.Groups[1].Value is "2" or "3")
                {
                    IncludeArcExtent(code, motion.Groups[1].Value == "2", px, pv, x.Value, v.Value,
                        ref minX, ref maxX, ref minV, ref maxV);
                }
            }
        }

        return found;
    }

    private static void IncludeArcExtent(
        string code,
        bool clockwise,
        double sx,
        double sv,
        double ex,
        double ev,
        ref double minX,
        ref double maxX,
        ref double minV,
        ref double maxV)
    {
        // Only a Y or Z vertical axis maps to a centre offset letter (J or K); for any other axis
        // the bounds keep just the end points.
        var axis = char.ToUpperInvariant(Globals.VerticalAxisLetter);
        if (axis != 'Y' && axis != 'Z')
        {
            return;
        }

        var iMatch = Regex.Match(code, @"I([-+]?[0-9]*\.?[0-9]+)");
        var jMatch = Regex.Match(code, (axis == 'Y' ? "J" : "K") + @"([-+]?[0-9]*\.?[0-9]+)");
        if (!iMatch.Success && !jMatch.Success)
        {
            return;
        }

        var cx = sx + (iMatch.Success ? Parse(iMatch.Groups[1].Value) : 0);
        var cv = sv + (jMatch.Success ? Parse(jMatch.Groups[1].Value) : 0);
        // In the X-Z plane the arc direction is seen from the opposite side.
        if (axis == 'Z')
        {
            clockwise = !clockwise;
        }

        var full = 2 * Math.PI;
        static double Wrap(double a, double f) => ((a % f) + f) % f;
        var r = Math.Sqrt((sx - cx) * (sx - cx) + (sv - cv) * (sv - cv));
        var a0 = Math.Atan2(sv - cv, sx - cx);
        var a1 = Math.Atan2(ev - cv, ex - cx);
        // Sweep is the angle travelled from start to end in the arc's direction, wrapped into 0 to
        // 2π; counter-clockwise from 0 to π/2 gives π/2.
        var sweep = Wrap(clockwise ? a0 - a1 : a1 - a0, full);
        // Equal start and end angles mean a full circle, so every extreme is included.
        if (sweep < Epsilon)
        {
            sweep = full;
        }

        for (var k = 0; k < 4; k++)
        {
            var theta = k * Math.PI / 2;
            // Angle from the start to this extreme in the arc's direction; for the quarter arc
            // above, 0 and π/2 are within the sweep, while π and 3π/2 are not.
            var d = Wrap(clockwise ? a0 - theta : theta - a0, full);
            if (d > sweep)
            {
                continue;
            }

            var px = cx + r * Math.Cos(theta);
            var pv = cv + r * Math.Sin(theta);
            minX = Math.Min(minX, px);
            maxX = Math.Max(maxX, px);
            minV = Math.Min(minV, pv);
            maxV = Math.Max(maxV, pv);
        }
    }

    /// <summary>
    /// Returns true with the input unchanged when there is no header, false when the end marker is
    /// missing or comes before the header or no tile marker lies between them, and otherwise
    /// rebuilds the preamble, the first copy and the trailing lines.
    /// </summary>
    private static bool TryUntile(string? gcode, out string? untiled)
    {
        untiled = gcode;
        if (!IsTiled(gcode))
        {
            return true;
        }

        var newline = DetectNewline(gcode!);
        var hadTrailingNewline = EndsWithNewline(gcode!);
        var lines = SplitLines(gcode!);

        var headerIndex = lines.FindIndex(line =>
            line.TrimStart().StartsWith(InfoPrefix, StringComparison.Ordinal));
        var endIndex = lines.FindIndex(line => line.Trim() == EndMarker);
        if (headerIndex < 0 || endIndex < headerIndex)
        {
            return false;
        }

        var markers = new List<int>();
        for (var i = headerIndex + 1; i < endIndex; i++)
        {
            if (lines[i].TrimStart().StartsWith(TileMarkerPrefix, StringComparison.Ordinal))
            {
                markers.Add(i);
            }
        }

        if (markers.Count == 0)
        {
            return false;
        }

        // The original artwork is the first repetition, verbatim.
        var bodyStart = markers[0] + 1;
        // The first copy runs from the line after the first marker up to, but not including, the
        // second marker, or the end marker when there is only one copy.
        var bodyEnd = markers.Count > 1 ? markers[1] : endIndex;

        // The frame was stretched to the tiling; the recorded one is the original.
        string? originalFrame = null;
        // The last non-empty recorded frame value between the header and the first marker wins,
        // with the trailing asterisks that Tile adds removed.
        for (var i = headerIndex + 1; i < markers[0]; i++)
        {
            var trimmed = lines[i].TrimStart();
            if (!trimmed.StartsWith(FrameOriginalPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var value = trimmed[FrameOriginalPrefix.Length..].Trim();
            if (value.EndsWith("*****", StringComparison.Ordinal))
            {
                value = value[..^5].Trim();
            }

            if (value != NoFrame && value.Length > 0)
            {
                originalFrame = value;
            }
        }

        var restored = new List<string>(lines.Count);
        var frameWritten = false;
        // The preamble is everything before the header; its first frame line is swapped for the
        // recorded original, which undoes the growth.
        for (var i = 0; i < headerIndex; i++)
        {
            if (!frameWritten && originalFrame is not null && FrameRegex.IsMatch(lines[i]))
            {
                restored.Add(originalFrame);
                frameWritten = true;
            }
            else
            {
                restored.Add(lines[i]);
            }
        }

        // Header and marker lines are dropped, and the lines after the end marker follow the
        // restored body.
        restored.AddRange(lines.GetRange(bodyStart, bodyEnd - bodyStart));
        if (endIndex + 1 < lines.Count)
        {
            restored.AddRange(lines.GetRange(endIndex + 1, lines.Count - endIndex - 1));
        }

        // Rejoined with the detected newline style; a final newline is added only if the input had
        // one.
        var rebuilt = string.Join(newline, restored);
        untiled = hadTrailingNewline ? rebuilt + newline : rebuilt;
        return true;
    }

    /// <summary>
    /// Appends an explicit X and tiling-axis coordinate to the first artwork move when the
    /// post-processor left one out, so copying it keeps every repetition self-contained. Missing
    /// motion and feed words are restored from the lines preceding the artwork. Never alters an
    /// existing coordinate; returns false when a missing coordinate cannot be resolved.
    /// </summary>
    private static bool TryMakeFirstMoveSelfContained(
        List<string> lines,
        int bodyStart,
        int bodyEnd,
        List<string> copyBody,
        char verticalAxis,
        Regex verticalRegex)
    {
        var firstIndex = -1;
        // The first body line with an X or vertical word is the first move; a body without one
        // needs no change.
        for (var i = bodyStart; i <= bodyEnd; i++)
        {
            var code = StripComment(lines[i]).ToUpperInvariant();
            if (XWordRegex.IsMatch(code) || verticalRegex.IsMatch(code))
            {
                firstIndex = i;
                break;
            }
        }

        if (firstIndex < 0)
        {
            return true;
        }

        // The last values before the body supply any missing coordinate, motion or feed word.
        double? x = null;
        double? v = null;
        double? feed = null;
        int? motion = null;
        // Keeps the last X, vertical, F and G0 to G3 values seen before the body, which is the
        // modal state at the point where the body starts.
        for (var i = 0; i < bodyStart; i++)
        {
            var code = StripComment(lines[i]).ToUpperInvariant();
            if (code.Trim().Length == 0)
            {
                continue;
            }

            var x1 = XWordRegex.Match(code);
            if (x1 is not null && x1.Success)
            {
                x = Parse(x1.Groups[1].Value);
            }

            var v1 = verticalRegex.Match(code);
            if (v1 is not null && v1.Success)
            {
                v = Parse(v1.Groups[1].Value);
            }

            var f1 = FeedRegex.Match(code);
            if (f1 is not null && f1.Success)
            {
                feed = Parse(f1.Groups[1].Value);
            }

            var m1 = MotionWordRegex.Match(code);
            if (m1 is not null && m1.Success)
            {
                motion = int.Parse(m1.Groups[1].Value, CultureInfo.InvariantCulture);
            }
        }

        var source = lines[firstIndex];
        // The comment is split off so words can be appended to the code part, and it is reattached
        // at the end.
        var commentIndex = source.IndexOf(';');
        var comment = commentIndex >= 0 ? source[commentIndex..] : string.Empty;
        var code_ = StripComment(source).TrimEnd();
        var codeUpper = code_.ToUpperInvariant();

        var changed = false;
        if (!XWordRegex.IsMatch(codeUpper))
        {
            if (x is null)
            {
                return false;
            }

            // For example, with 'G1 X10 Y20 F800' before the body and a first move of 'Y5', the
            // copied line becomes 'G1 Y5 X10 F800'.
            code_ = $"{code_} X{FormatNumber(x.Value)}";
            changed = true;
        }

        if (!verticalRegex.IsMatch(codeUpper))
        {
            if (v is null)
            {
                return false;
            }

            code_ = $"{code_} {verticalAxis}{FormatNumber(v.Value)}";
            changed = true;
        }

        // A move without G0 to G3 gets the last motion word seen, or G1 if there was none, placed
        // in front.
        if (!MotionWordRegex.IsMatch(codeUpper))
        {
            code_ = $"G{(motion ?? 1).ToString(CultureInfo.InvariantCulture)} {code_.TrimStart()}";
            changed = true;
        }

        if (!FeedRegex.IsMatch(codeUpper) && feed is not null)
        {
            code_ = $"{code_} F{FormatNumber(feed.Value)}";
            changed = true;
        }

        if (!changed)
        {
            return true;
        }

        // Only the copy changes; the line index maps into copyBody by subtracting bodyStart.
        copyBody[firstIndex - bodyStart] = comment.Length > 0
            ? $"{code_} {comment}"
            : code_;

        return true;
    }

    private static string Translate(string line, double dx, double dv, char verticalAxis)
    {
        // Blank lines and whole-line comments pass through; on other lines only the code before
        // ';' is rewritten.
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(';'))
        {
            return line;
        }

        var comment = string.Empty;
        var commentIndex = line.IndexOf(';');
        var code = line;
        if (commentIndex >= 0)
        {
            code = line[..commentIndex];
            comment = line[commentIndex..];
        }

        // X and the tiling axis only: E, feed and any other word keep their value.
        code = AxisWordRegex.Replace(code, match =>
        {
            // X gets dx and the vertical axis letter gets dv, while a Y or Z word that is not the
            // vertical axis keeps its value; 'x10.5' with dx 25 becomes 'X35.5'.
            var letter = char.ToUpperInvariant(match.Groups[1].Value[0]);
            var value = Parse(match.Groups[2].Value);
            if (letter == 'X')
            {
                return "X" + FormatNumber(value + dx);
            }

            return letter == verticalAxis
                ? $"{verticalAxis}{FormatNumber(value + dv)}"
                : match.Value;
        });

        return code + comment;
    }

    private static string GrowFrame(string line, double extraX, double extraY)
    {
        // Grows whichever X bound is larger by extraX and lowers whichever vertical bound is
        // smaller by extraY, following copies down the vertical axis; X0=0 Y0=0 X1=20 Y1=10 grown
        // by 50 and 15 gives X1=70 and Y0=-15.
        var match = FrameRegex.Match(line);
        if (!match.Success)
        {
            return line;
        }

        var x0 = Parse(match.Groups["x0"].Value);
        var x1 = Parse(match.Groups["x1"].Value);
        var v0 = Parse(match.Groups["v0"].Value);
        var v1 = Parse(match.Groups["v1"].Value);
        var axis = match.Groups["vaxis"].Value;

        if (x0 <= x1)
        {
            x1 += extraX;
        }
        else
        {
            x0 += extraX;
        }

        if (v0 <= v1)
        {
            v0 -= extraY;
        }
        else
        {
            v1 -= extraY;
        }

        // The rebuilt line drops anything after the fourth number and uses the '; Frame:'
        // spelling.
        return $"; Frame: X0={FormatNumber(x0)} {axis}0={FormatNumber(v0)} X1={FormatNumber(x1)} {axis}1={FormatNumber(v1)}";
    }

    private static bool IsLaserOffOrBlank(string line)
    {
        var code = StripComment(line).Trim().ToUpperInvariant();
        // True for a blank line, or for a line that is only an S word with a zero value, such as
        // S0, S000 or S0.00.
        return code.Length == 0 || code == "S0" || Regex.IsMatch(code, @"^S0+(\.0+)?$");
    }

    /// <summary>
    /// Built on each call for the given letter; it matches without regard to case and captures the
    /// number.
    /// </summary>
    private static Regex VerticalAxisRegex(char axis)
    {
        return new Regex(
            $"{char.ToUpperInvariant(axis)}([-+]?[0-9]*\\.?[0-9]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <summary>
    /// Everything from the first ';' onward is a comment; parenthesised text is kept as code.
    /// </summary>
    private static string StripComment(string line)
    {
        var index = line.IndexOf(';');
        return index < 0 ? line : line[..index];
    }

    private static double Parse(string value)
    {
        return double.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped; magnitudes below Epsilon print as 0, so
    /// -0.0000001 does not come out as '-0'.
    /// </summary>
    private static string FormatNumber(double value)
    {
        if (Math.Abs(value) < Epsilon)
        {
            value = 0;
        }

        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static List<string> SplitLines(string text)
    {
        // CRLF, LF or CR each split lines; a trailing newline would leave an empty last item,
        // which is removed so that rejoining with a newline restores the text.
        var lines = Regex.Split(text, @"\r\n|\n|\r").ToList();
        if (EndsWithNewline(text) && lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines;
    }

    private static bool EndsWithNewline(string text)
    {
        return text.EndsWith('\n') || text.EndsWith('\r');
    }

    private static string DetectNewline(string text)
    {
        // CRLF wins if it appears anywhere, then LF, then CR; text with no line break uses the
        // platform default.
        if (text.Contains("\r\n", StringComparison.Ordinal))
        {
            return "\r\n";
        }

        if (text.Contains('\n'))
        {
            return "\n";
        }

        if (text.Contains('\r'))
        {
            return "\r";
        }

        return Environment.NewLine;
    }

    private static GCodeTileResult Fail(
        GCodeTileFailure failure,
        string? gcode,
        GCodeTileLayout requestedLayout)
    {
        // Failures return the unchanged input and a zero artwork size.
        return new GCodeTileResult(failure, gcode, requestedLayout, 0, 0);
    }
}
