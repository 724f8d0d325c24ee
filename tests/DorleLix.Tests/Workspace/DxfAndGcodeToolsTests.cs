/*
 * Exercises the DXF import and G-code tools directly, with no UI. A DXF drawing built in memory is
 * turned into SVG layer paths, and empty or unreadable DXF input is refused. A one-layer job is
 * tiled and untiled, the preview parser reads bare coordinate lines, and a header and footer are
 * added and then taken off again.
 */
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg.DxfImport;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;
using Xunit;

namespace DorleLix.Tests.Workspace;

public class DxfAndGcodeToolsTests
{
    [Fact]
    public void Dxf_entities_become_layer_paths_in_millimetres()
    {
        var file = new DxfFile();
        // Drawing units are centimetres, so every coordinate is scaled by ten. The 1-unit line
        // becomes 10 mm long, and the half circle's 0.5 radius becomes 5 mm.
        file.Header.DefaultDrawingUnits = DxfUnits.Centimeters;
        file.Layers.Add(new DxfLayer("Corte") { Color = new DxfColor(1) });
        file.Entities.Add(new DxfLine { Layer = "Corte", P1 = new DxfPoint(0, 0, 0), P2 = new DxfPoint(1, 0, 0) });
        // A bulge of 1 is a counter-clockwise half circle from (1,0) back to (0,0).
        var arc = new DxfLwPolyline { Layer = "Corte" };
        arc.Vertices.Add(new DxfLwPolylineVertex { X = 1, Y = 0, Bulge = 1 });
        arc.Vertices.Add(new DxfLwPolylineVertex { X = 0, Y = 0 });
        file.Entities.Add(arc);

        DxfConversionResult result = new DxfDrawingBuilder(file, layersAsSvgLayers: true).Build();

        // The extents are 10 by 5 mm. The line and the arc count as two shapes on one layer.
        Assert.Equal((10, 5, 2, 1), (result.WidthMm, result.HeightMm, result.ShapeCount, result.LayerCount));
        Assert.Contains("inkscape:label=\"Corte\"", result.SvgContent);
        // Y is flipped against the top of the extents, so DXF y 0 lands at 5 mm. Colour index 1 on
        // the layer is written as the stroke #FF0000.
        Assert.Contains("d=\"M0 5 L10 5\" fill=\"none\" stroke=\"#FF0000\"", result.SvgContent);
        Assert.Contains("d=\"M10 5 A5 5 0 0 0 0 5\"", result.SvgContent);
    }

    [Fact]
    public void A_dxf_without_drawing_or_unreadable_is_refused_with_a_message()
    {
        // Neither case yields an SVG. The first DXF has no entities, and the second stream begins
        // like a binary DXF but holds nothing else. Both raise DxfImportException.
        Assert.Throws<DxfImportException>(() => new DxfDrawingBuilder(new DxfFile(), true).Build());
        Assert.Throws<DxfImportException>(() =>
            DxfToSvgConverter.Convert(new MemoryStream("AutoCAD Binary DXF\r\n"u8.ToArray())));
    }

    [Fact]
    public void Tiling_repeats_the_artwork_spaced_by_its_size_plus_the_gap()
    {
        // One burn from x 0 to x 10, so the artwork is 10 mm wide.
        const string job = ";***** Nome Camada: layer1 *****\nM3 S0\nG1X0.000Y0.000F5000\nS555\nG1X10.000Y0.000F1050\nS0\nM5 S0\n";

        // The copy is shifted by 10 + 5 = 15 mm. Its end point X10 becomes X25, and the total
        // width is 10 + 5 + 10 = 25 mm.
        GCodeTileResult tiled = GCodeTiler.Tile(job, 1, 2, 5);

        Assert.True(tiled.Succeeded);
        Assert.Equal(25, tiled.TotalWidthMm, 3);
        Assert.Contains("G1X25Y0F1050", tiled.Gcode);
        // Untile must give back the original job. The comparison removes every line break, so
        // differences in line endings do not count.
        Assert.Equal(job.Replace("\n", ""), GCodeTiler.Untile(tiled.Gcode).Replace("\r", "").Replace("\n", ""));
        // A job in relative moves (G91) is refused, and null input fails with NoArtwork.
        Assert.False(GCodeTiler.Tile("G91\nG1 X1 S10\n", 2, 2, 1).Succeeded);
        Assert.Equal(GCodeTileFailure.NoArtwork, GCodeTiler.Tile(null, 2, 2, 1).Failure);
        // A circle of radius 10 drawn as one arc is 20 mm wide.
        Assert.Equal(45, GCodeTiler.Tile("G90\nG0 X0 Y0\nM3 S500\nG2 X0 Y0 I10 J0\nM5\n", 1, 2, 5).TotalWidthMm, 3);
    }

    [Fact]
    public void The_preview_parser_reads_a_power_line_with_a_command_and_takes_g21_and_g30_for_no_arc()
    {
        // The S1000M3 line mixes a power word and a command on one line. After G21 and G30, bare
        // coordinate lines still parse as moves, so the last entry ends at x 7.
        var lines = new GCodeParser().Parse("G90\nS1000M3\nG1X1Y1\nG21\nX5Y5\nG30\nX7Y7\n");
        Assert.Equal(7, lines[^1].posX);
    }

    [Fact]
    public void Header_and_footer_wrap_the_body_with_its_frame_and_come_off_again()
    {
        // A cut body whose only burn runs from (0, -5) to (10, -5).
        const string body = ";***** Potencia: 50% | Velocidade: 20% | Modo: Corte *****\nM3 S0\nS0\nG1X0.000Y-5.000F5000\nS555\nG1X10.000Y-5.000F1050\nS0\nM5 S0";

        string full = new GCodeHeaderFooter(body, new GCodeParser()).AppendHeaderFooter();

        Assert.StartsWith("; Frame: X0=", full);
        Assert.Contains("M05 S0\nM8\nG90\nG21", full);
        // The full output is parsed again, and its Body must still contain the original body. This
        // shows the header and footer come off cleanly.
        Assert.Contains(body, new GCodeHeaderFooter(full, new GCodeParser()).Body);
    }
}
