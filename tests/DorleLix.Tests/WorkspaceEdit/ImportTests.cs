/*
 * Imports files through the workspace editor's commands and checks what lands in the selected
 * object. WorkspacePage supplies the written files and the picked path. One test runs SVG, DXF,
 * PDF and PNG imports and a trace in turn. Another shows an empty DXF opens its dialog and adds
 * nothing. The last calls the mask builder directly on a generated RGBA buffer.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using SkiaSharp;
using Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using Xunit;

namespace DorleLix.Tests.WorkspaceEdit;

/// <summary>The workspace's Import SVG (SVG, DXF, PDF), Import image and Trace buttons.</summary>
[Collection("Globals")]
public class ImportTests
{
    /// <summary>
    /// A 20 by 10 mm rectangle whose viewBox makes one unit one millimetre. The PDF step reuses it
    /// with the rect swapped for a circle.
    /// </summary>
    private const string Rectangle = """<svg xmlns="http://www.w3.org/2000/svg" width="20mm" height="10mm" viewBox="0 0 20 10"><rect width="20" height="10" style="fill:none;stroke:#000"/></svg>""";

    [AvaloniaFact]
    public async Task Svg_dxf_pdf_and_png_files_are_imported_and_the_png_is_traced()
    {
        await using var page = new WorkspacePage();

        // Each import command works on the path held in Picked, so Picked is set before every
        // Execute.
        page.Picked = page.Write("retangulo.svg", Rectangle);
        await page.Editor.ImportSvgCommand.Execute();
        Assert.Single(page.Layers.SelectedObject.Element.Descendants().OfType<SvgRectangle>());

        // A 30 mm line on the DXF's layer "Corte", read through the IxMilia.Dxf replacement.
        page.Picked = page.Write("linha.dxf", "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\nCorte\n10\n0\n20\n0\n11\n30\n21\n0\n0\nENDSEC\n0\nEOF\n");
        await page.Editor.ImportSvgCommand.Execute();
        // The 30 mm line length shows up as a 30 in the path data.
        Assert.Contains(page.Layers.SelectedObject.Element.Descendants().OfType<SvgPath>(), p => p.PathData.ToString().Contains("30"));

        // A PDF of a circle, written by Inkscape; the import converts it back through Inkscape.
        string circle = page.Write("circulo.svg", Rectangle.Replace("<rect", "<circle cx=\"5\" cy=\"5\" r=\"4\"").Replace("width=\"20\" height=\"10\" ", ""));
        page.Picked = Path.ChangeExtension(circle, ".pdf");
        // Needs the inkscape executable on the PATH. Waiting for it to exit ensures the PDF exists
        // before the import reads it.
        Process.Start("inkscape", [circle, "--export-type=pdf", "--export-filename=" + page.Picked])!.WaitForExit();
        await page.Editor.ImportSvgCommand.Execute();
        Assert.NotEmpty(page.Layers.SelectedObject.Element.Descendants().OfType<SvgPath>());
        Assert.False(page.Editor.PdfImportDialog.IsOpen);

        // A white PNG with a black square, embedded, then traced into a path beside it.
        page.Picked = Path.Combine(page.Folder, "quadrado.png");
        // A 40 by 40 bitmap with a 20 by 20 black square at (10, 10), encoded as PNG at quality
        // 100.
        using (var bitmap = new SKBitmap(40, 40))
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(10, 10, 20, 20, new SKPaint { Color = SKColors.Black });
            File.WriteAllBytes(page.Picked, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        await page.Editor.ImportImageCommand.Execute();
        var image = Assert.IsType<SvgImage>(page.Layers.SelectedObject.Element);
        // The picture is embedded as a base64 data URI rather than linked to the file.
        Assert.StartsWith("data:image/png;base64,", image.Href);

        await page.Editor.TraceImageCommand.Execute();
        await page.Editor.ImageTraceDialog.ConfirmCommand.Execute();
        Assert.False(page.Editor.ImageTraceDialog.IsOpen);
        var traced = page.Layers.SelectedObject.Element;
        // The traced result shares the image's parent, so it goes into the same layer.
        Assert.Same(image.Parent, traced.Parent);
        Assert.NotEmpty(traced.Descendants().Append(traced).OfType<SvgPath>());
    }

    [AvaloniaFact]
    public async Task A_dxf_without_a_drawing_is_reported_and_nothing_is_imported()
    {
        await using var page = new WorkspacePage();
        page.Picked = page.Write("vazio.dxf", "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
        await page.Editor.ImportSvgCommand.Execute();
        Assert.True(page.Editor.DxfImportDialog.IsOpen);
        Assert.Empty(page.Objects);
    }

    /// <summary>30,000 opaque pixels, the top two thirds red and the rest blue: both colours are found.</summary>
    [Fact]
    public void Colour_quantization_samples_the_whole_image()
    {
        const int w = 200, h = 150;
        var rgba = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            // Four bytes per pixel in RGBA order, row by row. Rows 0 to 99 are red, rows 100 to
            // 149 are blue, and every pixel is fully opaque.
            var i = (y * w + x) * 4;
            rgba[i] = (byte)(y < 100 ? 255 : 0);
            rgba[i + 2] = (byte)(y < 100 ? 0 : 255);
            rgba[i + 3] = 255;
        }
        var regions = ImageTraceMaskBuilder.BuildMasks(rgba, w, h,
            new ImageTraceOptions { Method = ImageTraceMethod.ColorQuantization, ColorCount = 2 });
        // Blue covers only the bottom third, 10,000 of the 30,000 pixels. Finding it shows the
        // sampling reaches past the top rows.
        Assert.Contains(regions, r => r.FillHex == "#0000FF");
    }
}
