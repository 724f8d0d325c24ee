using DorleLix.Modules.Shared.Features.Svg.DxfImport;
using DorleLix.Modules.Shared.Services.GCode;
using Xunit;

namespace DorleLix.Tests.Workspace;

public class WorkspaceRulesTests
{
    [Fact]
    public void Dxf_geometry_is_written_in_mm_with_y_flipped_and_arcs_turned_for_the_screen()
    {
        // A 10 mm line from (0,0) to (10,0), then a counter-clockwise half circle back over y = 5.
        var contour = new Contour(new Pt(0, 0),
        [
            new Seg(new Pt(10, 0)),
            new ArcSeg(new Pt(0, 0), new Pt(5, 0), new Pt(5, 0), new Pt(0, 5), false, true)
        ], true);
        var layer = new ImportedLayer("Corte");
        layer.Shapes.Add(new ImportedPath([contour], "#FF0000"));

        string svg = DxfSvgWriter.Write([layer], new Extents(0, -5, 10, 5), true, out double width, out double height);

        Assert.Equal((10, 10), (width, height));
        Assert.Contains("viewBox=\"0 0 10 10\"", svg);
        Assert.Contains("inkscape:groupmode=\"layer\"", svg);
        // DXF y 0 lands 5 mm down the page; the counter-clockwise arc gets sweep flag 0.
        Assert.Contains("d=\"M0 5 L10 5 A5 5 0 0 0 0 5 Z\"", svg);
    }

    [Fact]
    public void Duration_follows_distance_over_feed_plus_dwell()
    {
        // 60 mm at 3600 mm/min is one second; the dwell adds two.
        TimeSpan? time = GCodeDurationEstimator.EstimateCartesian("G21\nG90\nG1 X60 F3600\nG4 S2\n");

        Assert.NotNull(time);
        Assert.Equal(3.0, time!.Value.TotalSeconds, 2);
        Assert.Null(GCodeDurationEstimator.EstimateCartesian("; only a comment"));
    }
}
