/*
 * Reads, edits and splits laser G-code files in which each layer starts with a comment header and
 * has a comment line holding its power, velocity, mode and optional fill and UV-laser settings.
 * Each public method finds the header lines and slices the file into layers, each running from one
 * header to the next. It also maps each layer to its position inside its tile, so settings and
 * visibility indexed by that position apply to the matching layer in every tile. Summaries stop
 * after the first run of layers, updates rewrite that comment line (and optionally the S and F
 * commands), and filtering and queue building copy only visible layers. The parameter line is
 * parsed by the regexes below and rebuilt by the formatting helpers, so their labels and units
 * must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using SvgFormatter = DorleLix.Modules.Shared.Features.Svg.SvgFormatter;

namespace DorleLix.Modules.Shared.Services.GCode;

public class GCodeLayerService
    {
        /// <summary>
        /// Marks the first line of a layer; a layer's lines run from its header up to the next
        /// header or the end of the file.
        /// </summary>
        private const string LayerHeaderPrefix = ";***** Nome Camada:";
        /// <summary>
        /// Matched case-insensitively and without the colon, so both the "Pot:" lines and the
        /// "Potencia:" lines written by BuildLayerParameterLine are found.
        /// </summary>
        private const string LayerParameterPrefix = ";***** Pot";
        /// <summary>
        /// Captures the numeric value of every S word in a command; UpdateCartesianCommands uses it
        /// both to rewrite power and to track whether the laser is on.
        /// </summary>
        private static readonly Regex PowerCommandRegex = new Regex(@"S(?<value>\d+(?:\.\d+)?)",
            RegexOptions.IgnoreCase);
        private static readonly Regex FeedCommandRegex = new Regex(@"F(?<value>\d+(?:\.\d+)?)",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// The advanced-field regexes search the whole parameter line independently, so field order
        /// on the line does not matter and an absent field simply yields null.
        /// </summary>
        private static readonly Regex PassesRegex = new(@"Passes:\s*(?<value>\d+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts either spelling of the label and a comma or dot decimal, but requires the "mm"
        /// suffix that FormatAdvancedParameters writes.
        /// </summary>
        private static readonly Regex LineSpacingRegex = new(@"Dist[aâ]ncia:\s*(?<value>[0-9]+(?:[.,][0-9]+)?)\s*mm",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ThresholdRegex = new(@"Limiar:\s*(?<value>\d+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The colon right after "Angulo" keeps this pattern from matching the "Angulo2:" field,
        /// whose next character is "2".
        /// </summary>
        private static readonly Regex FillAngleRegex = new(@"Angulo:\s*(?<value>-?[0-9]+(?:[.,][0-9]+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex FillAngle2Regex = new(@"Angulo2:\s*(?<value>-?[0-9]+(?:[.,][0-9]+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Requires the kHz suffix, and QPulseRegex requires "us" or "µs", matching the units
        /// FormatUvLaserParameters writes.
        /// </summary>
        private static readonly Regex FrequencyRegex = new(@"Frequencia:\s*(?<value>[0-9]+(?:[.,][0-9]+)?)\s*kHz",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex QPulseRegex = new(@"QPulse:\s*(?<value>[0-9]+(?:[.,][0-9]+)?)\s*[uµ]s",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Text searched for anywhere in a layer by IsGrayscaleLayer, built once from the
        /// RasterMode.EscalaDeCinza value.
        /// </summary>
        private static readonly string GrayscaleTypeMarker = $"Tipo: {GCodeCommon.RasterMode.EscalaDeCinza}";

        private static int[] LayerPositionsInTiles(IReadOnlyList<string> allLines,
            IReadOnlyList<int> layerStartIndexes)
        {
            var tileStarts = new List<int>();

            for (var i = 0; i < allLines.Count; i++)
            {
                if (allLines[i].TrimStart().StartsWith(";***** Ladrilho ", StringComparison.Ordinal))
                    tileStarts.Add(i);
            }

            var positions = new int[layerStartIndexes.Count];
            var tileIndex = 0;
            var currentTile = -1;
            var position = 0;

            for (var layerIndex = 0; layerIndex < layerStartIndexes.Count; layerIndex++)
            {
                // Both lists are in ascending line order, so tileIndex only moves forward and the
                // whole pass is linear.
                while (tileIndex < tileStarts.Count && tileStarts[tileIndex] < layerStartIndexes[layerIndex])
                    tileIndex++;

                // currentTile starts at -1 so the first layer always resets the position to 0.
                if (tileIndex != currentTile)
                {
                    currentTile = tileIndex;
                    position = 0;
                }

                positions[layerIndex] = position++;
            }

            return positions;
        }

        /// <summary>
        /// Returns one summary per layer of the first tile, or an empty list when the path is blank
        /// or the file is missing.
        /// </summary>
        public List<GCodeLayerParameterSummary> ReadLayerParameterSummary(string gcodePath)
        {
            var result = new List<GCodeLayerParameterSummary>();
            if (string.IsNullOrWhiteSpace(gcodePath) || !File.Exists(gcodePath))
                return result;
            var lines = File.ReadAllLines(gcodePath);
            var layerStarts = lines
                .Select((line, index) => new { line, index })
                .Where(x => x.line.TrimStart().StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
                .Select(x => x.index)
                .ToList();
            var positionsInTiles = LayerPositionsInTiles(lines, layerStarts);
            for (var i = 0; i < layerStarts.Count; i++)
            {
                // Stops as soon as the in-tile position fails to increase, i.e. at the first layer
                // of the second tile, so Index (i + 1) equals the position plus one that
                // UpdateLayerParameters and the visibility lists use.
                if (i > 0 && positionsInTiles[i] <= positionsInTiles[i - 1])
                    break;
                var start = layerStarts[i];
                var end = i + 1 < layerStarts.Count ? layerStarts[i + 1] : lines.Length;
                var layerLines = lines[start..end];
                if (layerLines.Length == 0) continue;
                var layerId = ExtractLayerId(layerLines[0], i);
                var parsed = ExtractLayerGcodeParameters(layerLines);
                result.Add(new GCodeLayerParameterSummary
                {
                    Index = i + 1,
                    LayerId = layerId,
                    LayerMode = ResolveLayerMode(parsed, layerLines) ?? GCodeCommon.GcodeMode.None,
                    PowerPercent = parsed?.PowerPercent,
                    VelocityPercent = parsed?.VelocityPercent,
                    Passes = parsed?.Passes,
                    FillingLineSpacingMm = parsed?.FillingLineSpacingMm,
                    Threshold = parsed?.Threshold,
                    FillAngleDeg = parsed?.FillAngleDeg,
                    FillAngle2Deg = parsed?.FillAngle2Deg,
                    FrequencyKhz = parsed?.FrequencyKhz,
                    QPulseUs = parsed?.QPulseUs,
                    VelocityMinimum = 1,
                    VelocityMaximum = 4000
                });
            }

            return result;
        }

        /// <summary>
        /// Rewrites the parameter line of the layer at 1-based position layerIndex in every tile.
        /// The line count is unchanged, so the collected header indexes stay valid while editing.
        /// Returns false for a blank or missing path, a non-positive index, no matching layer, or a
        /// matching layer without a parameter line. In each of those cases nothing is written,
        /// because the file is saved only after the loop.
        /// </summary>
        public bool UpdateLayerParameters(string gcodePath, int layerIndex, float powerPercent, int velocityValue,
            bool updateCommands = false, float? frequencyKhz = null, float? qPulseUs = null)
        {
            if (string.IsNullOrWhiteSpace(gcodePath) || !File.Exists(gcodePath) || layerIndex <= 0)
                return false;
            var lines = File.ReadAllLines(gcodePath).ToList();
            var layerStarts = lines
                .Select((line, index) => new { line, index })
                .Where(x => x.line.TrimStart().StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
                .Select(x => x.index)
                .ToList();
            var positionsInTiles = LayerPositionsInTiles(lines, layerStarts);
            var updated = false;
            for (var i = 0; i < layerStarts.Count; i++)
            {
                if (positionsInTiles[i] == layerIndex - 1)
                {
                    var start = layerStarts[i];
                    var end = i + 1 < layerStarts.Count ? layerStarts[i + 1] : lines.Count;
                    var targetLineIndex = FindLayerParameterLineIndex(lines, start, end);
                    if (targetLineIndex < 0)
                        return false;
                    // Only the old parameter line is parsed here, so preserved advanced fields
                    // come from that line alone.
                    var previousParameters = ExtractLayerGcodeParameters(new[] { lines[targetLineIndex] });
                    var layerMode = ResolveLayerMode(previousParameters, lines.Slice(start, end - start))
                        ?.ToString();
                    // updateCommands doubles as the velocityInPercent flag, so the velocity unit
                    // is written as "%" when commands are rewritten and " mm/s" otherwise.
                    lines[targetLineIndex] = BuildLayerParameterLine(powerPercent, velocityValue, layerMode,
                        updateCommands,
                        previousParameters, frequencyKhz, qPulseUs);
                    // Command rewriting needs the old power and feed to find what to replace, so
                    // it is skipped when the old parameter line could not be parsed.
                    if (updateCommands && previousParameters != null)
                        UpdateCartesianCommands(lines, start, end, previousParameters, powerPercent, velocityValue);
                    updated = true;
                }
            }

            if (!updated)
                return false;
            File.WriteAllLines(gcodePath, lines);
            return true;
        }

        /// <summary>
        /// Returns the content unchanged when it is blank, no layer list is given, every layer is
        /// visible, or there are no headers. Otherwise it normalises CRLF to LF and rebuilds the
        /// text with Environment.NewLine endings, so those early returns also avoid needless
        /// line-ending changes.
        /// </summary>
        public string FilterGcodeContentByVisibleLayers(string gcodeContent,
            IReadOnlyList<GCodeLayerParameterSummary> layers)
        {
            if (string.IsNullOrWhiteSpace(gcodeContent) || layers == null || layers.Count == 0)
                return gcodeContent;
            if (layers.All(layer => layer.IsVisible))
                return gcodeContent;

            var lines = gcodeContent.Replace("\r\n", "\n").Split('\n');
            var layerStarts = lines
                .Select((line, index) => new { line, index })
                .Where(x => x.line.TrimStart().StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
                .Select(x => x.index)
                .ToList();
            if (layerStarts.Count == 0)
                return gcodeContent;

            var sb = new StringBuilder(gcodeContent.Length);
            var positionsInTiles = LayerPositionsInTiles(lines, layerStarts);
            // Lines before the first header (machine setup) are always kept.
            for (var i = 0; i < layerStarts[0]; i++)
                sb.AppendLine(lines[i]);

            for (var layerIndex = 0; layerIndex < layerStarts.Count; layerIndex++)
            {
                var start = layerStarts[layerIndex];
                var end = layerIndex + 1 < layerStarts.Count ? layerStarts[layerIndex + 1] : lines.Length;
                // Visibility is looked up by position within the tile, so hiding a layer hides it
                // in every tile; positions beyond the list are kept.
                var isVisible = positionsInTiles[layerIndex] >= layers.Count ||
                                layers[positionsInTiles[layerIndex]].IsVisible;
                if (!isVisible)
                    continue;
                for (var lineIndex = start; lineIndex < end; lineIndex++)
                    sb.AppendLine(lines[lineIndex]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the original path when nothing is hidden or filtering changes nothing. Otherwise
        /// it writes "&lt;name&gt;_visible.gcode" beside the source, or in the temp folder when the
        /// path has no directory, and returns that new path.
        /// </summary>
        public string WriteVisibleLayersGcodeIfNeeded(string gcodePath, IReadOnlyList<GCodeLayerParameterSummary> layers)
        {
            if (layers == null || layers.Count == 0 || layers.All(layer => layer.IsVisible))
                return gcodePath;
            var original = File.ReadAllText(gcodePath);
            var filtered = FilterGcodeContentByVisibleLayers(original, layers);
            if (filtered == original)
                return gcodePath;
            var filteredPath = Path.Combine(Path.GetDirectoryName(gcodePath) ?? Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(gcodePath) + "_visible.gcode");
            File.WriteAllText(filteredPath, filtered);
            return filteredPath;
        }

        /// <summary>
        /// Splits the file into one G-code file per visible layer, each prefixed with the shared
        /// preamble, and pairs each file with its power, speed and UV settings for sequential
        /// execution.
        /// </summary>
        public List<LayerQueueItem> BuildLayerQueueItems(string gcodePath,
            IReadOnlyCollection<Features.Svg.SvgFormatter.LayerParameters> svgLayerParameters, float defaultPowerPercent,
            float defaultMarkSpeed, IReadOnlyList<GCodeLayerParameterSummary> visibilityLayers = null)
        {
            var queue = new List<LayerQueueItem>();
            var lines = File.ReadAllLines(gcodePath);
            var layerStarts = lines
                .Select((line, index) => new { line, index })
                .Where(x => x.line.TrimStart().StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
                .Select(x => x.index)
                .ToList();
            if (layerStarts.Count == 0) return queue;

            var tempDir = Path.Combine(Path.GetDirectoryName(gcodePath) ?? Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(gcodePath) + "_queue_layers");
            // The queue folder is deleted recursively and recreated, so files from a previous run
            // never mix with this one.
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
            Directory.CreateDirectory(tempDir);

            var positionsInTiles = LayerPositionsInTiles(lines, layerStarts);
            var preamble = string.Join(Environment.NewLine, lines.Take(layerStarts[0]));
            if (!string.IsNullOrWhiteSpace(preamble))
                preamble += Environment.NewLine;
            for (var i = 0; i < layerStarts.Count; i++)
            {
                var start = layerStarts[i];
                var end = i + 1 < layerStarts.Count ? layerStarts[i + 1] : lines.Length;
                var layerLines = lines[start..end];
                if (layerLines.Length == 0) continue;

                var layerId = ExtractLayerId(layerLines[0], i);
                // SVG parameters are matched by either Id or Name, case-insensitively, against the
                // header's layer id; no match leaves layerParams null.
                var layerParams = svgLayerParameters.FirstOrDefault(layer =>
                    string.Equals(layer.Id, layerId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(layer.Name, layerId, StringComparison.OrdinalIgnoreCase));
                if (visibilityLayers != null && positionsInTiles[i] < visibilityLayers.Count &&
                    !visibilityLayers[positionsInTiles[i]].IsVisible)
                    continue;
                // The prefix is the layer's 1-based index across the whole file, not its in-tile
                // position, so files sort in file order and skipped hidden layers leave gaps (e.g.
                // "001_…", "003_…").
                var layerFileName = $"{i + 1:D3}_{SanitizeFileName(layerId)}.gcode";
                var layerFilePath = Path.Combine(tempDir, layerFileName);

                var layerContent = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(preamble))
                    layerContent.Append(preamble);
                layerContent.Append(string.Join(Environment.NewLine, layerLines));
                if (!layerContent.ToString().EndsWith(Environment.NewLine, StringComparison.Ordinal))
                    layerContent.AppendLine();
                File.WriteAllText(layerFilePath, layerContent.ToString());

                var parsed = ExtractLayerGcodeParameters(layerLines);
                // Each value comes first from the layer's G-code parameter line, then from the SVG
                // layer, then from the defaults. Frequency and Q-pulse have no default and may
                // stay null.
                var potency = parsed?.PowerPercent ?? layerParams?.Potency ?? defaultPowerPercent;
                var markSpeed = parsed?.VelocityPercent ?? layerParams?.Velocity ?? defaultMarkSpeed;
                var frequencyKhz = parsed?.FrequencyKhz ?? layerParams?.FrequencyKhz;
                var qPulseUs = parsed?.QPulseUs ?? layerParams?.QPulseUs;
                queue.Add(new LayerQueueItem
                {
                    FilePath = layerFilePath,
                    PowerPercent = Math.Max(0.1f, potency),
                    MarkSpeed = markSpeed,
                    FrequencyKhz = frequencyKhz,
                    QPulseUs = qPulseUs
                });
            }

            return queue;
        }

        /// <summary>
        /// Strips the header prefix and surrounding asterisks, e.g. ";***** Nome Camada: Corte1
        /// *****" gives "Corte1". An empty remainder gives "layer_" plus the 1-based index in three
        /// digits, such as "layer_003" for index 2.
        /// </summary>
        private static string ExtractLayerId(string headerLine, int fallbackIndex)
        {
            var trimmed = headerLine.Trim();
            if (trimmed.StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
            {
                var idPart = trimmed[LayerHeaderPrefix.Length..].Trim();
                idPart = idPart.Trim('*').Trim();
                if (!string.IsNullOrWhiteSpace(idPart))
                    return idPart;
            }

            return $"layer_{fallbackIndex + 1:D3}";
        }

        /// <summary>
        /// Parses the first parameter line among the given lines, returning null when there is none
        /// or when its power/velocity part does not match. The velocity number is kept raw whatever
        /// its unit. A mode that is not a GcodeMode name leaves Mode null.
        /// </summary>
        private static LayerGcodeParameters? ExtractLayerGcodeParameters(IEnumerable<string> layerLines)
        {
            var paramLine = layerLines.FirstOrDefault(line =>
                line.TrimStart().StartsWith(LayerParameterPrefix, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(paramLine))
                return null;

            // Examples:
            // ;***** Pot: 90,00% | Velocidade: 200mm/s *****
            // ;***** Pot: 90,00% | Velocidade: 85% *****
            // ;***** Pot: 90,00% | Velocidade: 85% | Modo: Corte *****
            var match = Regex.Match(paramLine,
                @"Pot[^:]*:\s*(?<power>[0-9]+(?:[.,][0-9]+)?)\s*%?\s*\|\s*Velocidade:\s*(?<speed>\d+)\s*(?<unit>%|mm/s)?(?:\s*\|\s*Modo:\s*(?<mode>[A-Za-z]+))?",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
                return null;

            float? potency = null;
            // Comma decimals are turned into dots before the invariant-culture parse, so "90,00"
            // reads as 90.
            var potencyText = match.Groups["power"].Value.Replace(',', '.');
            if (float.TryParse(potencyText, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPotency))
                potency = parsedPotency;

            var parsed = new LayerGcodeParameters
            {
                PowerPercent = potency,
                VelocityPercent = int.TryParse(match.Groups["speed"].Value, out var parsedSpeed)
                    ? parsedSpeed
                    : null,
                Mode = null,
                Passes = ParseAdvancedInt(PassesRegex, paramLine),
                FillingLineSpacingMm = ParseAdvancedLineSpacingMm(paramLine),
                Threshold = ParseAdvancedInt(ThresholdRegex, paramLine),
                FillAngleDeg = ParseAdvancedFloat(FillAngleRegex, paramLine),
                FillAngle2Deg = ParseAdvancedFloat(FillAngle2Regex, paramLine),
                FrequencyKhz = ParseAdvancedFloat(FrequencyRegex, paramLine),
                QPulseUs = ParseAdvancedFloat(QPulseRegex, paramLine),
            };

            var modeText = match.Groups["mode"].Value;
            if (!string.IsNullOrWhiteSpace(modeText) &&
                Enum.TryParse<GCodeCommon.GcodeMode>(modeText, true, out var parsedMode))
                parsed.Mode = parsedMode;

            return parsed;
        }

        /// <summary>
        /// Returns null when the field is absent or its digits overflow an int, e.g. "Passes: 3"
        /// gives 3.
        /// </summary>
        private static int? ParseAdvancedInt(Regex regex, string parametersLine)
        {
            var match = regex.Match(parametersLine);
            return match.Success && int.TryParse(match.Groups["value"].Value, out var value) ? value : null;
        }

        /// <summary>
        /// E.g. "Distancia: 0,050mm" gives 0.05; without the "mm" suffix the result is null.
        /// </summary>
        private static float? ParseAdvancedLineSpacingMm(string parametersLine)
        {
            var match = LineSpacingRegex.Match(parametersLine);
            return match.Success &&
                   float.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }

        /// <summary>
        /// Shared by the angle, frequency and Q-pulse fields; a match whose text cannot be parsed
        /// also gives null.
        /// </summary>
        private static float? ParseAdvancedFloat(Regex regex, string parametersLine)
        {
            var match = regex.Match(parametersLine);
            return match.Success &&
                   float.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
        }

        /// <summary>
        /// Returns null only when the parameter line names no mode and the layer has no line
        /// starting with M3 or M4.
        /// </summary>
        private static GCodeCommon.GcodeMode? ResolveLayerMode(LayerGcodeParameters? parsedParameters,
            IReadOnlyList<string> layerLines)
        {
            if (parsedParameters?.Mode is { } parsedMode)
                return parsedMode;

            return InferLayerMode(layerLines);
        }

        /// <summary>
        /// Searches only within the layer's own slice, so it never picks up the next layer's
        /// parameter line; returns -1 when absent.
        /// </summary>
        private static int FindLayerParameterLineIndex(IReadOnlyList<string> allLines, int startIndex,
            int endIndexExclusive)
        {
            for (var i = startIndex; i < endIndexExclusive; i++)
            {
                if (allLines[i].TrimStart().StartsWith(LayerParameterPrefix, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Rebuilds a parameter line that ExtractLayerGcodeParameters can read back, e.g. ";*****
        /// Potencia: 80% | Velocidade: 85% | Modo: Corte | Passes: 2 *****". Fill settings are
        /// carried over from the old line. Frequency and Q-pulse take the new value when given and
        /// keep the old one otherwise.
        /// </summary>
        private static string BuildLayerParameterLine(float powerPercent, int velocityValue, string? modeText,
            bool velocityInPercent = false,
            LayerGcodeParameters? advancedParameters = null, float? frequencyKhz = null, float? qPulseUs = null)
        {
            var builder = new StringBuilder();
            var unit = velocityInPercent ? "%" : " mm/s";
            // "0.##" drops trailing zeros, so 90 prints as "90" and 90.5 as "90.5", always with a
            // dot.
            builder.Append(
                $";***** Potencia: {powerPercent.ToString("0.##", CultureInfo.InvariantCulture)}% | Velocidade: {velocityValue}{unit}");

            if (!string.IsNullOrWhiteSpace(modeText))
                builder.Append($" | Modo: {modeText}");

            builder.Append(FormatAdvancedParameters(
                advancedParameters?.Passes,
                advancedParameters?.FillingLineSpacingMm,
                advancedParameters?.Threshold,
                advancedParameters?.FillAngleDeg,
                advancedParameters?.FillAngle2Deg));
            builder.Append(FormatUvLaserParameters(frequencyKhz ?? advancedParameters?.FrequencyKhz,
                qPulseUs ?? advancedParameters?.QPulseUs));
            builder.Append(" *****");

            return builder.ToString();
        }

        /// <summary>
        /// Each present value becomes a " | "-prefixed field, so two nulls give an empty string and
        /// nothing is added to the line.
        /// </summary>
        public static string FormatUvLaserParameters(float? frequencyKhz, float? qPulseUs)
        {
            var parts = new StringBuilder();
            if (frequencyKhz.HasValue)
                parts.Append($" | Frequencia: {frequencyKhz.Value.ToString("0.##", CultureInfo.InvariantCulture)}kHz");
            if (qPulseUs.HasValue)
                parts.Append($" | QPulse: {qPulseUs.Value.ToString("0.##", CultureInfo.InvariantCulture)}us");
            return parts.ToString();
        }

        /// <summary>
        /// Nulls are skipped. Spacing is written with three decimals and angles with one decimal
        /// plus a degree sign, e.g. " | Distancia: 0.050mm | Angulo: -15.0°".
        /// </summary>
        public static string FormatAdvancedParameters(int? passes, float? fillingLineSpacingMm, int? threshold,
            float? fillAngleDeg = null, float? fillAngle2Deg = null)
        {
            var parts = new StringBuilder();
            if (passes.HasValue)
                parts.Append($" | Passes: {passes.Value}");
            if (fillingLineSpacingMm.HasValue)
                parts.Append($" | Distancia: {fillingLineSpacingMm.Value.ToString("0.000", CultureInfo.InvariantCulture)}mm");
            if (threshold.HasValue)
                parts.Append($" | Limiar: {threshold.Value}");
            if (fillAngleDeg.HasValue)
                parts.Append($" | Angulo: {fillAngleDeg.Value.ToString("0.0", CultureInfo.InvariantCulture)}°");
            if (fillAngle2Deg.HasValue)
                parts.Append($" | Angulo2: {fillAngle2Deg.Value.ToString("0.0", CultureInfo.InvariantCulture)}°");

            return parts.ToString();
        }

        /// <summary>
        /// Rewrites the S and F words of one layer's commands in place. Comment lines are skipped
        /// and inline comments are kept. S0 words are left alone. Positive S words become the new
        /// power, or are scaled by new/old S ratio on grayscale layers. F words are replaced only
        /// when they equal the old feed.
        /// </summary>
        private static void UpdateCartesianCommands(IList<string> lines, int startIndex, int endIndexExclusive,
            LayerGcodeParameters previousParameters, float powerPercent, int velocityPercent)
        {
            if (previousParameters.VelocityPercent == null)
                return;

            var newPower = PowerPercentToS(powerPercent);
            double? grayscaleFactor = null;
            // On grayscale layers S varies per pixel, so values are scaled rather than flattened.
            // Example: old 50% gives S 555, new 25% gives S 332, and S300 becomes round(300 ×
            // 332/555) = 179.
            if (previousParameters.PowerPercent is { } previousPower && IsGrayscaleLayer(lines, startIndex, endIndexExclusive))
            {
                var oldPower = PowerPercentToS(previousPower);
                if (oldPower > 0)
                    grayscaleFactor = newPower / (double)oldPower;
            }

            // Velocity v maps to feed v × 50 + 50, e.g. 85 gives F4300 and 1 gives F100; only
            // feeds equal to the old mapped value are treated as layer feeds.
            var oldFeed = previousParameters.VelocityPercent.Value * 50 + 50;
            var newFeed = velocityPercent * 50 + 50;
            var laserOn = false;

            for (var i = startIndex; i < endIndexExclusive; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(";", StringComparison.Ordinal))
                    continue;

                var commentIndex = line.IndexOf(';');
                var commandPart = commentIndex >= 0 ? line[..commentIndex] : line;
                var commentPart = commentIndex >= 0 ? line[commentIndex..] : string.Empty;

                var powerMatches = PowerCommandRegex.Matches(commandPart);
                var startsLaser = powerMatches.Any(match => ParseCommandValue(match) > 0);
                commandPart = PowerCommandRegex.Replace(commandPart, match =>
                {
                    var value = ParseCommandValue(match);
                    if (value <= 0)
                        return match.Value;
                    if (grayscaleFactor == null)
                        return $"S{newPower}";
                    var scaled = (int)Math.Round(value * grayscaleFactor.Value);
                    // While the new power is positive a scaled value never rounds down to 0, which
                    // would turn the laser off.
                    return $"S{(newPower > 0 ? Math.Max(1, scaled) : 0)}";
                });

                var feedOnlyLine = FeedCommandRegex.IsMatch(commandPart) &&
                                   FeedCommandRegex.Replace(commandPart, string.Empty).Trim().Length == 0;
                // Feeds are rewritten only while the laser is on (state from earlier lines), on a
                // line that turns it on, or on an F-only line, so plain travel moves keep their
                // speed.
                if (laserOn || startsLaser || feedOnlyLine)
                {
                    commandPart = FeedCommandRegex.Replace(commandPart, match =>
                        Math.Abs(ParseCommandValue(match) - oldFeed) < 0.001 ? $"F{newFeed}" : match.Value);
                }

                // The last S word on the line decides the on/off state carried to the next line.
                if (powerMatches.Count > 0)
                    laserOn = ParseCommandValue(powerMatches[^1]) > 0;
                lines[i] = commandPart + commentPart;
            }
        }

        /// <summary>
        /// Maps percent to an S value by truncation. At 1% and above it uses p × 8.9 + 110, so 100
        /// gives 1000 and 1 gives 118. Below 1% it uses p × 118.9, so 0.5 gives 59, which keeps
        /// both branches meeting near 118.9.
        /// </summary>
        private static int PowerPercentToS(float powerPercent)
        {
            return (int)(powerPercent >= 1f
                ? powerPercent * 8.9f + 110f
                : powerPercent * 118.9f);
        }

        /// <summary>
        /// Any occurrence of the marker anywhere in the layer, including comment lines, makes it
        /// grayscale.
        /// </summary>
        private static bool IsGrayscaleLayer(IList<string> lines, int startIndex, int endIndexExclusive)
        {
            for (var i = startIndex; i < endIndexExclusive; i++)
            {
                if (lines[i].Contains(GrayscaleTypeMarker, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The first line starting with M3 gives Corte and the first starting with M4 gives
        /// Contorno; header and parameter lines begin with ';' and never match.
        /// </summary>
        private static GCodeCommon.GcodeMode? InferLayerMode(IReadOnlyList<string> layerLines)
        {
            for (var i = 0; i < layerLines.Count; i++)
            {
                var line = layerLines[i].TrimStart();
                if (line.StartsWith("M3", StringComparison.OrdinalIgnoreCase))
                    return GCodeCommon.GcodeMode.Corte;
                if (line.StartsWith("M4", StringComparison.OrdinalIgnoreCase))
                    return GCodeCommon.GcodeMode.Contorno;
            }

            return null;
        }

        /// <summary>
        /// Each character invalid in a file name becomes '_', and a blank result falls back to
        /// "layer".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(sanitized) ? "layer" : sanitized;
        }

        /// <summary>
        /// Parsed with the invariant culture, since the regexes capture only digits with an
        /// optional dot fraction.
        /// </summary>
        private static double ParseCommandValue(Match match)
        {
            return double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture);
        }
    }
