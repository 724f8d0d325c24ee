/*
 * Generates a material-test SVG: a grid of black squares, one per pair of row value (laser power,
 * or Q pulse width when qPulseRows is set) and column speed. Each square sits in its own Inkscape
 * layer whose attributes carry its parameters. CreateFile clamps the inputs and interpolates the
 * row and column values. When a legend is enabled, it asks BuildLegend for band sizes and markup
 * and shifts the grid by those bands. It then writes the file and returns its path. BuildLegend
 * sizes its bands from EstimateTextWidthMm estimates and emits every text through LegendText,
 * which escapes the content.
 */
#nullable enable
using System;
using System.Globalization;
using System.IO;
using System.Text;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Features.Svg;

/// <summary>
/// Gera o SVG do "Teste de material": uma grade de powerSteps x speedSteps quadrados — um por
/// combinação de POTÊNCIA (linhas) e VELOCIDADE (colunas) — onde cada quadrado é um grupo (layer)
/// do Inkscape com inkscape:power e inkscape:feed. Escreve o arquivo em disco e devolve o
/// caminho.
/// </summary>
public static class GridTestSvgDocumentFactory
{
    /// <summary>Nome da peça de teste na Máquina.</summary>
    public const string DefaultName = "Teste de material";

    /// <summary>
    /// Values are spread linearly from start to end. For example, 3 power steps from 10 to 50 give
    /// rows 10, 30 and 50, and 4 speed steps from 100 to 200 give columns 100, 133, 167 and 200
    /// after rounding.
    /// </summary>
    public static string CreateFile(
        MachineType machineType,
        double squareSizeMm,
        double squareGapMm,
        int powerSteps,
        int speedSteps,
        float powerStart,
        float powerEnd,
        int speedStart,
        int speedEnd,
        bool enableLegend,
        double legendFontSizeMm,
        GcodeMode mode,
        RasterResolution resolution,
        float lineSpacingMm,
        int passes = 1,
        float? legendPower = null,
        int? legendSpeed = null,
        bool qPulseRows = false)
    {
        // rowLabel picks the layer attribute name (inkscape:power or inkscape:q_pulse_us), and
        // rowSymbol is the prefix of each layer label.
        var rowLabel = qPulseRows ? "q_pulse_us" : "power";
        var rowSymbol = qPulseRows ? "Q" : "P";

        // Step counts below 1 become 1, a negative gap becomes 0, the font size is at least 0.5 mm
        // and passes are kept between 1 and 1000.
        powerSteps = Math.Max(1, powerSteps);
        speedSteps = Math.Max(1, speedSteps);
        squareGapMm = Math.Max(0, squareGapMm);
        legendFontSizeMm = Math.Max(0.5, legendFontSizeMm);
        passes = Math.Clamp(passes, 1, 1000);

        if (mode == GcodeMode.None)
        {
            // Teste de material exige raster; None é tratado como Preenchimento.
            mode = GcodeMode.Preenchimento;
        }

        // The engrave attribute stores the numeric value of the mode enum, not its name.
        var engrave = ((int)mode).ToString(CultureInfo.InvariantCulture);
        var squareSize = squareSizeMm.ToString(CultureInfo.InvariantCulture);
        // Resolution and line spacing are written only in Preenchimento mode. Line spacing is at
        // least 0.01 mm and is formatted with up to five decimals in the current culture.
        var rasterAttrs = mode == GcodeMode.Preenchimento
            ? $"inkscape:resolution=\"{((int)resolution).ToString(CultureInfo.InvariantCulture)}\" " +
              $"inkscape:line_spacing=\"{Math.Max(lineSpacingMm, 0.01f).ToString("0.#####", CultureInfo.CurrentCulture)}\" "
            : "";
        var passesAttrs = $"inkscape:passes=\"{passes.ToString(CultureInfo.InvariantCulture)}\" ";
        // Pitch is the distance between the origins of neighbouring squares: a 10 mm square with a
        // 2 mm gap gives 12 mm.
        var pitch = squareSizeMm + squareGapMm;
        var rowPowers = new float[powerSteps];
        for (var i = 0; i < powerSteps; i++)
        {
            // With a single step the ratio is 0, so the only row gets powerStart and powerEnd is
            // not used.
            var ratio = powerSteps > 1 ? (double)i / (powerSteps - 1) : 0;
            rowPowers[i] = (float)(powerStart + ratio * (powerEnd - powerStart));
        }

        var colSpeeds = new int[speedSteps];
        for (var i = 0; i < speedSteps; i++)
        {
            var ratio = speedSteps > 1 ? (double)i / (speedSteps - 1) : 0;
            // Speeds are rounded to whole numbers, so close columns can end up with the same
            // value.
            colSpeeds[i] = (int)Math.Round(speedStart + ratio * (speedEnd - speedStart));
        }

        // There is no gap after the last square: 4 columns of 10 mm with a 2 mm gap give 40 + 3 ×
        // 2 = 46 mm.
        var gridWidth = speedSteps * squareSizeMm + Math.Max(0, speedSteps - 1) * squareGapMm;
        var gridHeight = powerSteps * squareSizeMm + Math.Max(0, powerSteps - 1) * squareGapMm;

        var legend = enableLegend
            ? BuildLegend(machineType, squareSizeMm, pitch, legendFontSizeMm, rowPowers, colSpeeds,
                powerStart, powerEnd, speedStart, speedEnd, legendPower, legendSpeed, gridWidth, gridHeight, qPulseRows)
            : null;
        // Without a legend, the canvas is exactly the grid and the grid starts at the origin.
        var totalW = legend?.TotalWidth ?? gridWidth;
        var totalH = legend?.TotalHeight ?? gridHeight;
        var offsetX = legend?.GridOffsetX ?? 0;
        var offsetY = legend?.GridOffsetY ?? 0;

        var widthStr = totalW.ToString(CultureInfo.InvariantCulture);
        var heightStr = totalH.ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        // The width and height are in mm, and the viewBox uses the same numbers, so one user unit
        // equals one millimetre.
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" ")
          .Append("xmlns:inkscape=\"http://www.inkscape.org/namespaces/inkscape\" ")
          .Append($"width=\"{widthStr}mm\" height=\"{heightStr}mm\" viewBox=\"0 0 {widthStr} {heightStr}\">");

        // Layer ids run row by row from 1, so row r and column c get id r × speedSteps + c + 1.
        var layerIndex = 1;
        for (var row = 0; row < powerSteps; row++)
        {
            var power = rowPowers[row];
            // The one-decimal text is used both in the layer label and as the attribute value, so
            // both match the legend's row labels.
            var powerLabel = power.ToString("0.#", CultureInfo.CurrentCulture);
            for (var col = 0; col < speedSteps; col++)
            {
                var feed = colSpeeds[col];
                var feedLabel = feed.ToString(CultureInfo.CurrentCulture);
                // The grid is shifted right by the legend's left band and down by its top band.
                var x = offsetX + col * pitch;
                var y = offsetY + row * pitch;
                var xStr = x.ToString(CultureInfo.InvariantCulture);
                var yStr = y.ToString(CultureInfo.InvariantCulture);
                sb.Append($"<g inkscape:groupmode=\"layer\" inkscape:label=\"{rowSymbol}{powerLabel} V{feedLabel}\" ")
                  .Append($"inkscape:{rowLabel}=\"{powerLabel}\" inkscape:feed=\"{feedLabel}\" inkscape:engrave=\"{engrave}\" ")
                  .Append(rasterAttrs)
                  .Append(passesAttrs)
                  .Append($"id=\"layer{layerIndex}\">")
                  .Append($"<rect x=\"{xStr}\" y=\"{yStr}\" width=\"{squareSize}\" height=\"{squareSize}\" fill=\"#000000\"/>")
                  .Append("</g>");
                layerIndex++;
            }
        }

        if (legend != null)
        {
            // The legend layer comes after all square layers in the document.
            sb.Append(legend.Markup);
        }

        sb.Append("</svg>");

        // The file name is always DefaultName plus ".svg" inside the directory returned by
        // GeneratedSvgSourceFiles.CreateDirectory. File.WriteAllText replaces any file already at
        // that path.
        var filePath = Path.Combine(
            GeneratedSvgSourceFiles.CreateDirectory(GeneratedSvgSourceFiles.GridTestRoot),
            DefaultName + ".svg");
        File.WriteAllText(filePath, sb.ToString());

        return filePath;
    }

    // Tamanhos e posições em mm.
    private const string LegendLayerLabel = "Legenda";
    private const double LegendGapMm = 1.5;
    private const double LegendLineHeightFactor = 1.3;
    /// <summary>
    /// Half the font size is used as the extra room needed past the centre of the last column for
    /// its rotated label.
    /// </summary>
    private const double VerticalLabelHalfThicknessFactor = 0.5;
    // Largura média estimada de um caractere em Arial (fração do tamanho da fonte).
    private const double LegendCharWidthFactor = 0.62;
    private const string LineSpacingFormat = "0.#####";
    private const string PowerHeaderText = "POTÊNCIA";
    private const string QPulseHeaderText = "PULSO";
    private const string SpeedHeaderText = "VELOCIDADE";

    /// <summary>
    /// Holds the canvas size, the grid's top-left offset and the markup of the legend layer.
    /// </summary>
    private sealed record LegendLayout(double TotalWidth, double TotalHeight, double GridOffsetX, double GridOffsetY, string Markup);

    private static LegendLayout BuildLegend(
        MachineType machineType,
        double squareSizeMm,
        double pitch,
        double fontSizeMm,
        float[] rowPowers,
        int[] colSpeeds,
        float powerStart,
        float powerEnd,
        int speedStart,
        int speedEnd,
        float? legendPowerOverride,
        int? legendSpeedOverride,
        double gridWidth,
        double gridHeight,
        bool qPulseRows = false)
    {
        // Speed is shown in mm/s for Galvo machines and as a percentage for any other type.
        var velocityUnit = machineType == MachineType.Galvo ? "mm/s" : "%";
        var speedTitle = SpeedHeaderText + " (" + velocityUnit + ")";
        var rowTitle = qPulseRows ? QPulseHeaderText + " (µs)" : PowerHeaderText + " (%)";
        var rowLabel = qPulseRows ? "q_pulse_us" : "power";

        var rowLabels = new string[rowPowers.Length];
        for (var i = 0; i < rowPowers.Length; i++)
            rowLabels[i] = rowPowers[i].ToString("0.#", CultureInfo.CurrentCulture);
        var colLabels = new string[colSpeeds.Length];
        for (var i = 0; i < colSpeeds.Length; i++)
            colLabels[i] = colSpeeds[i].ToString(CultureInfo.CurrentCulture);

        // The line height is 1.3 × the font size; with a 3 mm font it is 3.9 mm.
        var rowHeight = fontSizeMm * LegendLineHeightFactor;
        var maxHorizLabelW = 0.0;
        foreach (var text in colLabels)
            maxHorizLabelW = Math.Max(maxHorizLabelW, EstimateTextWidthMm(text, fontSizeMm));
        // Column labels are rotated, so their width becomes height. With a 3 mm font and a longest
        // label "1000" (4 × 3 × 0.62 = 7.44), the band is 3.9 + 1.5 + 7.44 + 1.5 = 14.34 mm.
        var horizBandH = rowHeight + LegendGapMm + maxHorizLabelW + LegendGapMm; // banda reservada ao topo para os rótulos de velocidade

        var maxVertLabelW = 0.0;
        foreach (var text in rowLabels)
            maxVertLabelW = Math.Max(maxVertLabelW, EstimateTextWidthMm(text, fontSizeMm));
        var vertBandW = rowHeight + LegendGapMm + maxVertLabelW + LegendGapMm; // banda reservada à esquerda para os rótulos de potência

        // Títulos dos eixos: largura de cada um na direção do próprio eixo.
        var horizTitleW = EstimateTextWidthMm(speedTitle, fontSizeMm); // título horizontal (velocidade)
        var vertTitleW = EstimateTextWidthMm(rowTitle, fontSizeMm); // título vertical (potência/pulso)

        // This offsetX is the right-hand margin that is added to totalWidth, not the grid offset.
        // It leaves room for the last rotated label and for any part of the centred speed title
        // that extends past the grid.
        var offsetX = Math.Max(0, fontSizeMm * VerticalLabelHalfThicknessFactor - squareSizeMm / 2.0);
        offsetX = Math.Max(offsetX, Math.Max(0, horizTitleW / 2.0 - gridWidth / 2.0));
        // The left band grows only when half the speed title is wider than half the grid plus the
        // row-label band.
        var leftBandW = vertBandW + Math.Max(0, horizTitleW / 2.0 - gridWidth / 2.0 - vertBandW);
        // When the rotated row title is taller than the grid, the overflow is added both above and
        // below the grid.
        var vertTitleOverflow = Math.Max(0, vertTitleW / 2.0 - gridHeight / 2.0);
        var topBandH = horizBandH + vertTitleOverflow;
        var totalWidth = leftBandW + gridWidth + offsetX;
        var totalHeight = topBandH + gridHeight + vertTitleOverflow;

        // Both axis titles sit 0.8 line heights in from the top and left edges.
        var titleY = rowHeight * 0.8;
        var verticalTitleX = rowHeight * 0.8;
        var verticalTitleXStr = verticalTitleX.ToString(CultureInfo.InvariantCulture);
        var verticalTitleY = topBandH + gridHeight / 2.0;
        var verticalTitleYStr = verticalTitleY.ToString(CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.Append(LegendText(leftBandW + gridWidth / 2.0, titleY, fontSizeMm, "middle", speedTitle, null));
        sb.Append(LegendText(verticalTitleX, verticalTitleY, fontSizeMm, "middle", rowTitle,
            $"rotate(-90, {verticalTitleXStr}, {verticalTitleYStr})"));

        // A shift of 0.35 × the font size roughly centres a text baseline on a square's centre
        // line.
        var verticalLabelCenterOffset = fontSizeMm * 0.35;
        for (var col = 0; col < colSpeeds.Length; col++) // rótulo de cada coluna, rotacionado, dentro da banda superior
        {
            var x = leftBandW + col * pitch + squareSizeMm / 2.0 + verticalLabelCenterOffset;
            // Column labels start one gap above the grid and, after the -90° rotation, read
            // upwards.
            var y = horizBandH - LegendGapMm;
            var xStr = x.ToString(CultureInfo.InvariantCulture);
            var yStr = y.ToString(CultureInfo.InvariantCulture);
            sb.Append(LegendText(x, y, fontSizeMm, "start", colLabels[col],
                $"rotate(-90, {xStr}, {yStr})"));
        }
        for (var row = 0; row < rowPowers.Length; row++) // rótulo de cada linha, dentro da banda esquerda (ancorado à direita, encostado na borda da grade)
        {
            var y = topBandH + row * pitch + squareSizeMm / 2.0 + verticalLabelCenterOffset;
            // Row labels are right-anchored one gap to the left of the grid.
            sb.Append(LegendText(leftBandW - LegendGapMm, y, fontSizeMm, "end", rowLabels[row], null));
        }

        // Unless overridden, the legend is engraved at the lowest power and the highest speed of
        // the test. Its engrave value is fixed at 2, independent of the chosen mode.
        var legendPower = legendPowerOverride ?? Math.Min(powerStart, powerEnd);
        var legendSpeed = legendSpeedOverride ?? Math.Max(speedStart, speedEnd);
        var paramAttrs = $"inkscape:{rowLabel}=\"{legendPower.ToString("0.#", CultureInfo.CurrentCulture)}\" " +
                         $"inkscape:feed=\"{legendSpeed.ToString(CultureInfo.CurrentCulture)}\" " +
                         "inkscape:engrave=\"2\" ";

        var markup = new StringBuilder()
            .Append($"<g inkscape:groupmode=\"layer\" ")
            .Append($"inkscape:label=\"{LegendLayerLabel}\" ")
            .Append(paramAttrs)
            .Append($"id=\"legendLayer\">")
            .Append(sb)
            .Append("</g>")
            .ToString();

        // The band sizes are returned as the grid offsets used by CreateFile.
        return new LegendLayout(totalWidth, totalHeight, leftBandW, topBandH, markup);
    }

    // Largura aproximada de um texto na fonte Arial em mm.
    private static double EstimateTextWidthMm(string text, double fontSizeMm) =>
        text.Length * fontSizeMm * LegendCharWidthFactor;

    // Valores dos eixos como <text>.
    private static string LegendText(double x, double y, double fontSizeMm, string anchor, string content, string? transform = null)
    {
        // When no transform is given, the attribute is left out completely.
        var transformAttr = transform is null ? "" : $"transform=\"{transform}\" ";
        return $"<text {transformAttr}x=\"{x.ToString(CultureInfo.InvariantCulture)}\" y=\"{y.ToString(CultureInfo.InvariantCulture)}\" " +
               $"font-size=\"{fontSizeMm.ToString(CultureInfo.InvariantCulture)}\" font-family=\"Arial\" " +
               $"text-anchor=\"{anchor}\" fill=\"#000000\">{EscapeXmlText(content)}</text>";
    }

    /// <summary>
    /// Ampersands are replaced first so that the entities added by the later replacements are not
    /// escaped again.
    /// </summary>
    private static string EscapeXmlText(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
