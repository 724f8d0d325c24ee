/*
 * Converts a one-layer SVG to G-code and checks the text that comes out. Svg builds the document,
 * and its layer attributes carry mode, power, feed and passes. ConvertAsync writes it to a temp
 * file and converts it. Words pulls decimal coordinates out of the result, and Save writes G-code
 * back to disk for the layer service to read.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Services.GCode;
using Xunit;

namespace DorleLix.Tests.Workspace;

/// <summary>SVG to G-code through GCodeFromSVG, on a 10 mm square at (10, 10) mm.</summary>
[Collection("Globals")]
public class SvgToGcodeTests
{
    /// <summary>
    /// The mode argument fills inkscape:engrave, "0" for cut and "1" for fill as the tests use it.
    /// The extra argument appends attributes to the layer group. The viewBox matches the 100 mm
    /// size, so one user unit is one millimetre.
    /// </summary>
    private static string Svg(string mode, string extra = "") =>
        $"""
        <svg xmlns="http://www.w3.org/2000/svg" xmlns:inkscape="http://www.inkscape.org/namespaces/inkscape"
             width="100mm" height="100mm" viewBox="0 0 100 100">
          <g id="layer1" inkscape:groupmode="layer" inkscape:label="Camada 1" inkscape:engrave="{mode}"
             inkscape:power="50" inkscape:feed="20" inkscape:passes="1" {extra}>
            <rect x="10" y="10" width="10" height="10" style="fill:#000000;stroke:#000000;stroke-width:0.01"/>
          </g>
        </svg>
        """;

    private static async Task<string> ConvertAsync(string svg)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("svg2gcode").FullName, "in.svg");
        File.WriteAllText(path, svg);
        return await new GCodeFromSVG().convertFromFileAsync(path, new GCodeParser());
    }

    [Fact]
    public async Task A_cut_layer_traces_the_square_at_the_layer_power_and_speed()
    {
        string gcode = await ConvertAsync(Svg("0"));

        Assert.Contains(";***** Nome Camada: layer1 *****", gcode);
        Assert.Contains(";***** Potencia: 50% | Velocidade: 20% | Modo: Corte | Passes: 1 *****", gcode);
        // 50% gives S555 and speed 20 gives F1050; y is negated for the machine.
        string[] moves = gcode.Split('\n').Select(l => l.Trim()).SkipWhile(l => l != "M3 S0").ToArray();
        // The travel reaches the corner (10, -10) at F5000 with power off. The burn then walks all
        // four sides back to that corner and switches off.
        Assert.Equal(["M3 S0", "S0", "G1X10.000Y-10.000F5000", "S555", "G1X20.000Y-10.000F1050",
            "G1X20.000Y-20.000", "G1X10.000Y-20.000", "G1X10.000Y-10.000", "S0", "M5 S0"], moves.Take(10));
        Assert.StartsWith("; Frame: X0=10 Y0=-10 X1=20 Y1=-20", gcode);
        // The G-code list reads the layer back from its header.
        Assert.Equal(GCodeCommon.GcodeMode.Corte, new GCodeLayerService().ReadLayerParameterSummary(Save(gcode)).Single().LayerMode);
    }

    [Fact]
    public async Task A_fill_layer_scans_only_inside_the_square_at_the_line_spacing()
    {
        string gcode = await ConvertAsync(Svg("1", "inkscape:line_spacing=\"1\" inkscape:threshold=\"128\" inkscape:engrave_type=\"0\""));

        Assert.Contains("Modo: Preenchimento | Passes: 1 | Distancia: 1.000mm | Limiar: 128", gcode);
        // Only text from the first M4 S0 onward is scanned, so header numbers are not taken as
        // coordinates.
        string fill = gcode[gcode.IndexOf("M4 S0", StringComparison.Ordinal)..];
        double[] ys = Words(fill, 'Y').ToArray();
        double[] burnXs = fill.Split('\n').Where(l => l.TrimEnd().EndsWith("S555")).SelectMany(l => Words(l, 'X')).ToArray();
        // One scan line per millimetre, all inside the square (y negated).
        Assert.InRange(ys.Distinct().Count(), 9, 11);
        Assert.All(ys, y => Assert.InRange(y, -20.5, -9.5));
        Assert.NotEmpty(burnXs);
        Assert.All(burnXs, x => Assert.InRange(x, 9.5, 20.5));
    }

    /// <summary>
    /// Matches only numbers with a decimal point after the letter. They are parsed with invariant
    /// culture, so a comma locale does not change them.
    /// </summary>
    private static IEnumerable<double> Words(string text, char letter) =>
        Regex.Matches(text, letter + @"(-?\d+\.\d+)").Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));

    private static string Save(string gcode)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("gcode").FullName, "job.g");
        File.WriteAllText(path, gcode);
        return path;
    }
}
