/*
 * Rewrites G-code so its moves follow the inherited transform. Each line's X and vertical-axis
 * word and any arc I/J offsets are recomputed, and the result goes to OutputFilePath. Apply reads
 * the input and transforms lines through the end of the artwork range. It then recomputes the ";
 * Frame:" bounding-box header and writes the file. The last X and vertical values are carried from
 * line to line, so a line that gives only one axis still gets both. The centre can be set from the
 * marking bounds, which are the endpoints of non-rapid moves while the laser is marking, through
 * CalculateAndSetCenter or TranslateCenterAbsolute.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Common;

namespace DorleLix.Modules.Shared.Services.FileTransformation;

public class GCodeTransformService : BaseTransformService
{
    /// <summary>
    /// Modal position for one TransformAllLines pass: a line with only X reuses the last vertical
    /// value. Both are zeroed at the start of each pass and in Reset.
    /// </summary>
    private float _currentX;
    private float _currentY;
    /// <summary>
    /// Set only by the internal constructor; a null means the value is read from Globals at each
    /// lookup.
    /// </summary>
    private readonly bool? _rotaryAxisEnabledOverride;
    private readonly char? _rotaryAxisLetterOverride;
    /// <summary>
    /// The letter written for every vertical word, whichever of Y, Z or A the input used. It is
    /// refreshed in Apply so Globals changes made after construction take effect.
    /// </summary>
    private char _outputVerticalAxis;

    /// <summary>
    /// The literal pieces (prefix, mid, mid2, mid3) are captured so the rebuilt header keeps the
    /// original spacing. The second pair's axis letters are matched but replaced with the output
    /// axis.
    /// </summary>
    private static readonly Regex FrameHeaderRegex = new(
        @"^(?<prefix>;\s*Frame:\s*X0=)(?<x0>[-+]?[0-9]*\.?[0-9]+)(?<mid>\s+)(?<vaxis>[A-Za-z])0=(?<v0>[-+]?[0-9]*\.?[0-9]+)(?<mid2>\s+X1=)(?<x1>[-+]?[0-9]*\.?[0-9]+)(?<mid3>\s+)[A-Za-z]1=(?<v1>[-+]?[0-9]*\.?[0-9]+)",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Y, Z or A followed by a number with an optional sign and decimal part, such as "Z-12.5". It
    /// is handed to FindArtworkLineRange.
    /// </summary>
    private static readonly Regex VerticalAxisRegex = new(
        @"[YZA]([-+]?[0-9]*\.?[0-9]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public GCodeTransformService()
    {
        _rotaryAxisEnabledOverride = null;
        InitializeDefaults();
    }

    /// <summary>
    /// Pins the rotary setting instead of reading Globals. If rotaryAxisLetter is null and rotary
    /// is enabled, Globals.RotaryAxisLetter is still used.
    /// </summary>
    internal GCodeTransformService(bool rotaryAxisEnabled, char? rotaryAxisLetter = null)
    {
        _rotaryAxisEnabledOverride = rotaryAxisEnabled;
        _rotaryAxisLetterOverride = rotaryAxisLetter;
        InitializeDefaults();
    }

    private void InitializeDefaults()
    {
        InputFilePath = Path.Combine(CaminhosDiretorios.Transforms, "input.g");
        OutputFilePath = Path.Combine(CaminhosDiretorios.Transforms, "output.g");
        _outputVerticalAxis = GetConfiguredVerticalAxis();
    }

    public void SetFilePaths(string inputPath, string outputPath)
    {
        InputFilePath = inputPath;
        OutputFilePath = outputPath;
    }

    private char GetConfiguredVerticalAxis()
    {
        bool rotaryEnabled = _rotaryAxisEnabledOverride ?? Globals.IsRotaryAxisEnabled;
        // Rotary disabled gives 'Y'. Rotary enabled with no letter override gives
        // Globals.RotaryAxisLetter.
        return !rotaryEnabled ? 'Y' : _rotaryAxisLetterOverride ?? Globals.RotaryAxisLetter;
    }

    /// <summary>
    /// The centre is the midpoint of the marking bounds. For example, X 10..50 and Y 0..20 give
    /// (30, 10). If there are no bounds, because the file is missing or nothing marks, the centre
    /// stays as it was.
    /// </summary>
    public void CalculateAndSetCenter()
    {
        if (TryGetCenterBounds(out float minX, out float maxX, out float minY, out float maxY))
        {
            CenterX = (minX + maxX) / 2;
            CenterY = (minY + maxY) / 2;
        }
    }

    /// <summary>
    /// Scale and rotation act about the centre, and Transform then adds CenterX + PositionX, so the
    /// centre lands exactly on (x, y). For example, centre (30, 10) and target (100, 100) give
    /// position (70, 90). Returns false and changes nothing when there are no bounds.
    /// </summary>
    public bool TranslateCenterAbsolute(float x, float y)
    {
        if (!TryGetCenterBounds(out float minX, out float maxX, out float minY, out float maxY))
        {
            return false;
        }

        CenterX = (minX + maxX) / 2;
        CenterY = (minY + maxY) / 2;
        TranslateAbsolute(x - CenterX, y - CenterY);
        return true;
    }

    public override void Apply()
    {
        // The output path is checked before the input, so a missing output path is reported even
        // when the input is also missing.
        if (string.IsNullOrEmpty(OutputFilePath))
        {
            throw new InvalidOperationException("OutputFilePath não foi configurado. Use SetFilePaths() primeiro.");
        }

        if (string.IsNullOrEmpty(InputFilePath) || !File.Exists(InputFilePath))
        {
            throw new FileNotFoundException("Input file not found", InputFilePath);
        }

        _outputVerticalAxis = GetConfiguredVerticalAxis();

        string[] lines = File.ReadAllLines(InputFilePath);
        string[] outputLines = TransformAllLines(lines);
        // Runs on the transformed lines, but the header still holds its original numbers.
        // TransformLine returns ';' lines unchanged, so the box is transformed only once.
        RewriteFrameHeaderIfPresent(outputLines);
        File.WriteAllLines(OutputFilePath, outputLines);
    }

    /// <summary>
    /// Only the first matching header is rewritten; the loop returns after it. For example, box
    /// (0,0)-(10,20) rotated 90° with centre and position at 0 maps its corners to (0,0), (0,10),
    /// (-20,0) and (-20,10). The new box is X -20..0, V 0..10.
    /// </summary>
    private void RewriteFrameHeaderIfPresent(string[] lines)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            Match m = FrameHeaderRegex.Match(lines[i]);
            if (!m.Success) continue;

            float x0 = float.Parse(m.Groups["x0"].Value, CultureInfo.InvariantCulture);
            float v0 = float.Parse(m.Groups["v0"].Value, CultureInfo.InvariantCulture);
            float x1 = float.Parse(m.Groups["x1"].Value, CultureInfo.InvariantCulture);
            float v1 = float.Parse(m.Groups["v1"].Value, CultureInfo.InvariantCulture);

            // Transforma os 4 cantos da bbox original e reconstrói como bbox alinhada aos eixos do resultado.
            (float Tx, float Ty)[] corners =
            [
                Transform(x0, v0),
                Transform(x1, v0),
                Transform(x0, v1),
                Transform(x1, v1)
            ];

            // Taking the min and max over all four corners is needed because rotation or a
            // negative scale can change which corner is lowest.
            float newX0 = corners.Min(c => c.Tx);
            float newX1 = corners.Max(c => c.Tx);
            float newV0 = corners.Min(c => c.Ty);
            float newV1 = corners.Max(c => c.Ty);

            string x0S = newX0.ToString("F3", CultureInfo.InvariantCulture);
            string v0S = newV0.ToString("F3", CultureInfo.InvariantCulture);
            string x1S = newX1.ToString("F3", CultureInfo.InvariantCulture);
            string v1S = newV1.ToString("F3", CultureInfo.InvariantCulture);

            // The line is rebuilt from the captured groups alone, so any text after the fourth
            // number is not carried over. Numbers are written with three decimals.
            lines[i] = $"{m.Groups["prefix"].Value}{x0S}{m.Groups["mid"].Value}{_outputVerticalAxis}0={v0S}{m.Groups["mid2"].Value}{x1S}{m.Groups["mid3"].Value}{_outputVerticalAxis}1={v1S}";
            return;
        }
    }

    private string[] TransformAllLines(string[] lines)
    {
        _currentX = 0;
        _currentY = 0;

        string[] outputLines = new string[lines.Length];
        (int artworkStart, int artworkEnd) = GCodeObjectOriginNormalizer.FindArtworkLineRange(lines, VerticalAxisRegex);
        int transformEndLineExclusive = artworkStart >= 0 && artworkEnd >= artworkStart ? artworkEnd + 1 : lines.Length;

        for (int i = 0; i < lines.Length; i++)
        {
            outputLines[i] = i < transformEndLineExclusive ? TransformLine(lines[i]) : lines[i];
        }

        return outputLines;
    }

    /// <summary>
    /// A tiled file is untiled before measuring. CRLF is normalised so a split on '\n' leaves no
    /// stray '\r'. A missing file returns false with min at float.MaxValue and max at
    /// float.MinValue.
    /// </summary>
    private bool TryGetCenterBounds(out float minX, out float maxX, out float minY, out float maxY)
    {
        if (string.IsNullOrEmpty(InputFilePath) || !File.Exists(InputFilePath))
        {
            minX = minY = float.MaxValue;
            maxX = maxY = float.MinValue;
            return false;
        }

        string content = File.ReadAllText(InputFilePath);
        if (GCodeTiler.IsTiled(content))
        {
            content = GCodeTiler.Untile(content);
        }

        string[] lines = content.Replace("\r\n", "\n").Split('\n');

        return TryGetMarkingBounds(lines, out minX, out maxX, out minY, out maxY);
    }

    /// <summary>
    /// Path overload that reads lines directly, without the untiling done by TryGetCenterBounds.
    /// </summary>
    public static bool TryGetMarkingBounds(
        string filePath,
        out float minX,
        out float maxX,
        out float minY,
        out float maxY)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            minX = minY = float.MaxValue;
            maxX = maxY = float.MinValue;
            return false;
        }

        string[] lines = File.ReadAllLines(filePath);
        return TryGetMarkingBounds(lines, out minX, out maxX, out minY, out maxY);
    }

    /// <summary>
    /// The bounds cover the X and vertical positions reached by non-rapid moves while marking. The
    /// position is updated even on moves that are not counted. Returns false when nothing counted,
    /// leaving the out values at their starting extremes.
    /// </summary>
    private static bool TryGetMarkingBounds(
        string[] lines,
        out float minX,
        out float maxX,
        out float minY,
        out float maxY)
    {
        minX = float.MaxValue;
        maxX = float.MinValue;
        minY = float.MaxValue;
        maxY = float.MinValue;

        bool hasMechanicalGeometry = false;
        float currentX = 0;
        float currentY = 0;
        float currentS = 0;
        bool laserOn = false;
        // Scans every raw line, comments included. If any S value is above zero anywhere, marking
        // is decided by the current S value instead of M3/M4/M5 state.
        bool hasPowerCommand = lines
            .SelectMany(line => System.Text.RegularExpressions.Regex.Matches(line, @"S([-+]?[0-9]*\.?[0-9]+)").Cast<Match>())
            .Select(match => float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
            .Any(value => value > 0.000001f);

        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(";")) continue;

            string normalized = line;
            int commentIndex = normalized.IndexOf(';');
            // Inline comments after ';' are cut off. The text is upper-cased so lower-case words
            // match the patterns.
            if (commentIndex >= 0) normalized = normalized[..commentIndex];
            normalized = normalized.Trim().ToUpperInvariant();
            if (normalized.Length == 0) continue;

            if (normalized.Contains("M5"))
            {
                laserOn = false;
            }

            // Checked after M5, so a line holding both M5 and M3 ends with the laser on.
            if (normalized.Contains("M3") || normalized.Contains("M4"))
            {
                laserOn = true;
            }

            var sMatch = System.Text.RegularExpressions.Regex.Match(normalized, @"S([-+]?[0-9]*\.?[0-9]+)");
            if (sMatch.Success)
            {
                currentS = float.Parse(sMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            var xMatch = System.Text.RegularExpressions.Regex.Match(normalized, @"X([-+]?[0-9]*\.?[0-9]+)");
            var yMatch = System.Text.RegularExpressions.Regex.Match(normalized, @"[YZA]([-+]?[0-9]*\.?[0-9]+)");
            // S and laser state were already updated, so a line without coordinates still affects
            // later moves.
            if (!xMatch.Success && !yMatch.Success) continue;

            if (xMatch.Success) currentX = float.Parse(xMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            if (yMatch.Success) currentY = float.Parse(yMatch.Groups[1].Value, CultureInfo.InvariantCulture);

            // "G0" also matches "G00", while G01-G03 are excluded because they contain "G0". So
            // "G0 X5" and "G00 X5" count as rapid, and "G1 X5" and "G01 X5" do not.
            bool isRapid = normalized.Contains("G0") && !normalized.Contains("G01") && !normalized.Contains("G02") && !normalized.Contains("G03");
            // For example, in a file that uses S words, a G1 move after S0 is ignored even with M3
            // active.
            bool shouldMark = hasPowerCommand ? currentS > 0.000001f : laserOn;
            if (!shouldMark || isRapid) continue;

            minX = Math.Min(minX, currentX);
            maxX = Math.Max(maxX, currentX);
            minY = Math.Min(minY, currentY);
            maxY = Math.Max(maxY, currentY);
            hasMechanicalGeometry = true;
        }

        return hasMechanicalGeometry;
    }

    /// <summary>
    /// Blank and comment lines come back unchanged. Otherwise the modal position is updated before
    /// transforming, so a missing axis takes its last value.
    /// </summary>
    private string TransformLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(";")) return line;

        var xMatch = System.Text.RegularExpressions.Regex.Match(line, @"X([-+]?[0-9]*\.?[0-9]+)");
        var yMatch = System.Text.RegularExpressions.Regex.Match(line, @"[YZA]([-+]?[0-9]*\.?[0-9]+)");

        bool hasX = xMatch.Success;
        bool hasY = yMatch.Success;

        // Runs before the early return so a line with only I/J words still has its offsets
        // transformed.
        line = TransformArcOffsets(line);
        if (!hasX && !hasY) return line;

        if (hasX) _currentX = float.Parse(xMatch.Groups[1].Value, CultureInfo.InvariantCulture);
        if (hasY) _currentY = float.Parse(yMatch.Groups[1].Value, CultureInfo.InvariantCulture);

        var (newX, newY) = Transform(_currentX, _currentY);
        return RebuildLine(line, hasX, hasY, newX, newY);
    }

    /// <summary>
    /// An arc's I and J words are its centre relative to the start point, so they take the scale
    /// and rotation but not the shift: the offset becomes Transform(I, J) minus Transform(0, 0).
    /// When only one word is present the other counts as 0 and is added beside it.
    /// </summary>
    private string TransformArcOffsets(string line)
    {
        var iMatch = System.Text.RegularExpressions.Regex.Match(line, @"I([-+]?[0-9]*\.?[0-9]+)");
        var jMatch = System.Text.RegularExpressions.Regex.Match(line, @"J([-+]?[0-9]*\.?[0-9]+)");
        if (!iMatch.Success && !jMatch.Success) return line;

        float i = iMatch.Success ? float.Parse(iMatch.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        float j = jMatch.Success ? float.Parse(jMatch.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        // Transform(i, j) minus Transform(0, 0) cancels centre and position, leaving only scale
        // and rotation. For example, I3 J0 at 90° becomes I0.000 J3.000.
        var (endX, endY) = Transform(i, j);
        var (originX, originY) = Transform(0, 0);
        string sI = (endX - originX).ToString("F3", CultureInfo.InvariantCulture);
        string sJ = (endY - originY).ToString("F3", CultureInfo.InvariantCulture);

        if (iMatch.Success && jMatch.Success)
        {
            // The trailing "\.?" also swallows a dot after the number, so "I3." does not leave a
            // stray '.'. Replace rewrites every I (or J) word on the line with the same value.
            line = System.Text.RegularExpressions.Regex.Replace(line, @"I[-+]?[0-9]*\.?[0-9]+\.?", $"I{sI}");
            return System.Text.RegularExpressions.Regex.Replace(line, @"J[-+]?[0-9]*\.?[0-9]+\.?", $"J{sJ}");
        }

        return System.Text.RegularExpressions.Regex.Replace(line,
            iMatch.Success ? @"I[-+]?[0-9]*\.?[0-9]+\.?" : @"J[-+]?[0-9]*\.?[0-9]+\.?", $"I{sI} J{sJ}");
    }

    /// <summary>
    /// Subtracts the centre, scales, and rotates by Rotation degrees counterclockwise when Y points
    /// up. Then it adds the centre back plus the position. For example, point (20, 10), centre (10,
    /// 10), scale 2, 90° and position (5, 0) go (10,0) → (20,0) → (0,20) → (15, 30). With zero
    /// rotation the trig step is skipped.
    /// </summary>
    private (float x, float y) Transform(float x, float y)
    {
        x -= CenterX;
        y -= CenterY;

        x *= ScaleX;
        y *= ScaleY;

        if (Rotation != 0)
        {
            float angleRad = Rotation * MathF.PI / 180f;
            float cos = (float)Math.Cos(angleRad);
            float sin = (float)Math.Sin(angleRad);

            float xRot = x * cos - y * sin;
            float yRot = x * sin + y * cos;

            x = xRot;
            y = yRot;
        }

        x += CenterX + PositionX;
        y += CenterY + PositionY;

        return (x, y);
    }

    /// <summary>
    /// The output always carries both words, because after rotation a missing axis can change too.
    /// When one word is absent, the present one is replaced by both. For example, "G1 X10" with
    /// axis 'A' becomes "G1 X… A…", and an input Z or A is rewritten to the output letter.
    /// </summary>
    private string RebuildLine(string line, bool hasX, bool hasY, float newX, float newY)
    {
        string sX = newX.ToString("F3", CultureInfo.InvariantCulture);
        string sY = newY.ToString("F3", CultureInfo.InvariantCulture);

        string newLine = line;

        if (hasX && hasY)
        {
            newLine = System.Text.RegularExpressions.Regex.Replace(newLine, @"X[-+]?[0-9]*\.?[0-9]+\.?", $"X{sX}");
            newLine = System.Text.RegularExpressions.Regex.Replace(newLine, @"[YZA][-+]?[0-9]*\.?[0-9]+\.?",
                $"{_outputVerticalAxis}{sY}");
        }
        else if (hasX)
        {
            newLine = System.Text.RegularExpressions.Regex.Replace(newLine, @"X[-+]?[0-9]*\.?[0-9]+\.?",
                $"X{sX} {_outputVerticalAxis}{sY}");
        }
        else if (hasY)
        {
            newLine = System.Text.RegularExpressions.Regex.Replace(newLine, @"[YZA][-+]?[0-9]*\.?[0-9]+\.?",
                $"X{sX} {_outputVerticalAxis}{sY}");
        }

        return newLine;
    }

    /// <summary>
    /// Returns raw, untransformed positions and adds one point for every non-blank, non-comment
    /// line, even one with no coordinates, which repeats the last values. X, Y and S start at 0.
    /// Inline comments are not stripped.
    /// </summary>
    public List<GCodePoint> ParseGCode(string? filePath = null)
    {
        filePath = filePath ?? InputFilePath;

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException("Input file not found", filePath);
        }

        var points = new List<GCodePoint>();
        float x = 0, y = 0, s = 0;

        foreach (string line in File.ReadLines(filePath!))
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(";")) continue;

            var xMatch = System.Text.RegularExpressions.Regex.Match(line, @"X([-+]?[0-9]*\.?[0-9]+)");
            var yMatch = System.Text.RegularExpressions.Regex.Match(line, @"[YZA]([-+]?[0-9]*\.?[0-9]+)");
            var sMatch = System.Text.RegularExpressions.Regex.Match(line, @"S([-+]?[0-9]*\.?[0-9]+)");

            if (xMatch.Success) x = float.Parse(xMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            if (yMatch.Success) y = float.Parse(yMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            if (sMatch.Success) s = float.Parse(sMatch.Groups[1].Value, CultureInfo.InvariantCulture);

            points.Add(new GCodePoint { X = x, Y = y, S = s });
        }

        return points;
    }

    /// <summary>
    /// Also clears the modal position so a later pass does not start from stale coordinates.
    /// </summary>
    public override void Reset()
    {
        base.Reset();
        _currentX = 0;
        _currentY = 0;
    }
}
