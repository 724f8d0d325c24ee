/*
 * Drives the Cartesian SVG page's editor through WorkspacePage, drawing shapes from two corner
 * points and reading results back from the document or from millimetre bounds. The tests cover
 * text entry, grouping with undo and redo, alignment, mirroring, replication, layer distribution,
 * boolean union, node dragging, text to path, toolbar properties in the saved SVG, and the dialogs
 * the page view shows. The last two tests call the shape and geometry helpers directly.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Cartesian.Pages.Svg;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using Svg;
using Xunit;

namespace DorleLix.Tests.WorkspaceEdit;

/// <summary>The workspace's editing tools and buttons on the Cartesian SVG page.</summary>
[Collection("Globals")]
public class EditTests
{
    [AvaloniaFact]
    public async Task Shapes_and_text_are_drawn_grouped_and_the_grouping_undone_and_redone()
    {
        await using var page = new WorkspacePage();
        // Draw takes two corners in millimetres, so (10, 10) to (30, 20) gives the 20 by 10 bounds
        // checked below.
        var rect = Assert.IsType<SvgRectangle>(page.Draw(SvgCanvasTool.Rectangle, 10, 10, 30, 20));
        var ellipse = Assert.IsType<SvgEllipse>(page.Draw(SvgCanvasTool.Ellipse, 40, 10, 60, 30));
        Assert.Equal(new Rect(10, 10, 20, 10), page.Bounds(rect));

        // The text tool: a click places a text, which opens for typing (as the canvas does).
        page.Editor.SetToolCommand.Execute(SvgCanvasTool.Text).Subscribe();
        page.Editor.CommitTextClick(new Point(10, 50));
        // The freshly placed text is the selected object, and the call must report that editing
        // started.
        Assert.True(page.Editor.BeginTextContentEdit(page.Layers.SelectedObject, true));
        page.Editor.FieldTextContent = "Olá";
        page.Editor.CommitTextContentEdit();
        var text = Assert.Single(page.Document.Descendants().OfType<SvgText>());
        Assert.Contains("Olá", text.GetXML());

        page.Select(rect, ellipse);
        // Grouping wraps both selected shapes in one new SvgGroup, which becomes their shared
        // parent.
        await page.Editor.GroupSelectionCommand.Execute();
        var group = Assert.IsType<SvgGroup>(rect.Parent);
        Assert.Same(group, ellipse.Parent);

        await page.Editor.UndoCommand.Execute();
        // The rectangle is looked up again by ID rather than through rect, so the check reads the
        // document as it stands after undo.
        Assert.NotSame(group, page.Document.GetElementById(rect.ID).Parent);
        await page.Editor.RedoCommand.Execute();
        Assert.IsType<SvgGroup>(page.Document.GetElementById(rect.ID).Parent);
    }

    [AvaloniaFact]
    public async Task Objects_are_aligned_mirrored_replicated_and_layers_distributed()
    {
        await using var page = new WorkspacePage();
        var a = page.Draw(SvgCanvasTool.Rectangle, 10, 10, 30, 20);
        var b = page.Draw(SvgCanvasTool.Rectangle, 50, 40, 60, 60);

        page.Select(a, b);
        // Aligned to the left edge of the page, the reference the editor starts with.
        await page.Editor.AlignSelectionCommand.Execute(SvgAlignEdge.Left);
        // Both left edges move to x 0. Rounding to three decimals absorbs floating point error
        // from the transforms.
        Assert.Equal((0d, 0d), (Math.Round(page.Bounds(a).X, 3), Math.Round(page.Bounds(b).X, 3)));

        // A horizontal mirror flips the object in place.
        page.Select(a);
        await page.Editor.MirrorSelectionCommand.Execute(SvgMirrorAxis.Horizontal);
        // The box stays at (0, 10, 20, 10). The flip shows in the matrix, where a negative M11
        // means x is reversed.
        Assert.Equal(new Rect(0, 10, 20, 10), page.Bounds(a));
        Assert.True(SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(a).M11 < 0);

        // Replicate: one row of three, 5 mm apart.
        await page.Editor.ReplicateSelectionCommand.Execute();
        var replicate = page.Editor.ReplicateDialog;
        Assert.True(replicate.IsOpen);
        (replicate.Rows, replicate.Columns, replicate.GapMm) = (1, 3, 5);
        // Each copy of the 20 mm wide rectangle starts 20 + 5 = 25 mm after the previous one,
        // giving left edges 0, 25 and 50.
        await replicate.ConfirmCommand.Execute();
        // Only rectangles at y 10 are kept, which leaves out b at y 40.
        var lefts = page.Document.Descendants().OfType<SvgRectangle>().Select(r => page.Bounds(r))
            .Where(r => r.Y == 10).Select(r => r.X).OrderBy(x => x).ToList();
        Assert.Equal([0d, 25d, 50d], lefts.Select(x => Math.Round(x, 3)));

        // Distribute: each layer becomes a group laid out side by side on the work area.
        await page.Layers.AddLayerCommand.Execute();
        // Drawn after a second layer is added, so there are two layers to lay out.
        var c = page.Draw(SvgCanvasTool.Ellipse, 10, 10, 40, 40);
        await page.Editor.DistributeLayersCommand.Execute();
        Assert.True(page.Editor.DistributeDialog.IsOpen);
        await page.Editor.DistributeDialog.ConfirmCommand.Execute();
        var layers = page.Layers.Layers.Select(l => page.Bounds(l.GroupElement)).ToList();
        Assert.Equal(2, layers.Count);
        Assert.False(layers[0].Intersects(layers[1]));
    }

    [AvaloniaFact]
    public async Task Shapes_are_combined_their_nodes_moved_and_text_turned_into_a_path()
    {
        await using var page = new WorkspacePage();
        var a = page.Draw(SvgCanvasTool.Rectangle, 10, 10, 30, 30);
        var b = page.Draw(SvgCanvasTool.Rectangle, 20, 20, 40, 40);

        page.Select(a, b);
        await page.Editor.BooleanOperationCommand.Execute(SvgBooleanOperation.Union);
        // The union replaces both rectangles with one selected SvgPath and detaches the originals.
        // Two 20 mm squares offset by 10 cover 30 by 30 from (10, 10).
        var union = Assert.IsType<SvgPath>(page.Layers.SelectedObject.Element);
        Assert.Null(a.Parent);
        Assert.Equal(new Rect(10, 10, 30, 30), page.Bounds(union));

        // Node editing: the corner at (40, 40) is dragged 5 mm to the right.
        page.Editor.BeginNodeEditing();
        // Hit-tests with a tolerance of 1 around the union's corner at (40, 40).
        var hit = page.Editor.HitTestNodes(new Point(40, 40), 1);
        page.Editor.SelectNodes([hit.Node!]);
        page.Editor.BeginNodeDrag(new Point(40, 40));
        page.Editor.UpdateNodeDrag(new Point(45, 40));
        page.Editor.CommitNodeDrag();
        page.Editor.EndNodeEdit();
        // Moving that right-hand corner 5 mm to the right widens the path from 30 to 35 mm.
        Assert.Equal(35, page.Bounds(page.Layers.SelectedObject.Element).Width, 3);

        // Text to path runs Inkscape on the text and puts its outline in the text's place.
        page.Editor.SetToolCommand.Execute(SvgCanvasTool.Text).Subscribe();
        page.Editor.CommitTextClick(new Point(10, 60));
        page.Editor.BeginTextContentEdit(page.Layers.SelectedObject, true);
        page.Editor.FieldTextContent = "A";
        page.Editor.CommitTextContentEdit();
        await page.Editor.ConvertToPathCommand.Execute();
        Assert.Empty(page.Document.Descendants().OfType<SvgText>());
        var outline = Assert.IsType<SvgPath>(page.Layers.SelectedObject.Element);
        Assert.True(page.Bounds(outline).Height > 1);
    }

    [AvaloniaFact]
    public async Task The_toolbar_sets_size_position_rotation_paint_and_font_of_the_saved_svg()
    {
        await using var page = new WorkspacePage();
        var rect = page.Draw(SvgCanvasTool.Rectangle, 10, 30, 30, 40);
        // The toolbar's fields and buttons, as its controls set them.
        page.Editor.FieldWidthMm = 40;
        page.Editor.FieldXMm = 50;
        page.Editor.FieldRotationDeg = 90;
        page.Editor.FillColor = Colors.Red;
        page.Editor.StrokeColor = Colors.Blue;
        page.Editor.StrokeWidthMm = 0.5;
        page.Editor.SetToolCommand.Execute(SvgCanvasTool.Text).Subscribe();
        page.Editor.CommitTextClick(new Point(10, 60));
        page.Editor.BeginTextContentEdit(page.Layers.SelectedObject, true);
        page.Editor.FieldTextContent = "A";
        page.Editor.CommitTextContentEdit();
        var text = page.Layers.SelectedObject.Element;
        page.Editor.FieldFontSizeMm = 12;
        await page.Editor.ToggleFontBoldCommand.Execute();
        // The checks below parse page.Saved, so they see the SVG as it was written out, not the
        // live document.
        await page.Page.SaveSvgCommand.Execute();

        var saved = SvgDocument.FromSvg<SvgDocument>(page.Saved);
        var savedRect = saved.GetElementById(rect.ID);
        // 40 x 10 at x 50, turned a quarter round its centre (70, 35).
        var bounds = SvgElementGeometryBuilder.Build(savedRect,
            SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(saved, page.Page.SelectedSvg.Formatter.SvgPath))!.Bounds;
        // A quarter turn around the centre (70, 35) swaps width and height. That gives x 70 - 5 =
        // 65 and y 35 - 20 = 15, for a 10 by 40 box.
        Assert.Equal(new Rect(65, 15, 10, 40), new Rect(Math.Round(bounds.X, 2), Math.Round(bounds.Y, 2), Math.Round(bounds.Width, 2), Math.Round(bounds.Height, 2)));
        // Colours are compared as ARGB integers, because the SVG library holds System.Drawing
        // colours while the editor takes Avalonia ones.
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), ((SvgColourServer)savedRect.Fill).Colour.ToArgb());
        Assert.Equal(System.Drawing.Color.Blue.ToArgb(), ((SvgColourServer)savedRect.Stroke).Colour.ToArgb());
        Assert.Equal(0.5, savedRect.StrokeWidth.Value, 3);
        var savedText = (SvgText)saved.GetElementById(text.ID);
        Assert.Equal(12, savedText.FontSize.Value, 3);
        Assert.Equal(SvgFontWeight.Bold, savedText.FontWeight);
    }

    [AvaloniaFact]
    public async Task The_page_shows_the_dialogs_and_tools_the_editor_opens()
    {
        await using var page = new WorkspacePage();
        // The real SvgView is shown over the same page view model, so dialog visibility follows
        // the editor's state.
        var window = new Window { Content = new SvgView { DataContext = page.Page }, Width = 1500, Height = 900 };
        window.Show();
        page.Select(page.Draw(SvgCanvasTool.Rectangle, 10, 10, 30, 20));
        await page.Editor.ReplicateSelectionCommand.Execute();
        // Pending UI jobs run so bindings update visibility before the tree is searched.
        Dispatcher.UIThread.RunJobs();

        var views = window.GetVisualDescendants().ToList();
        Assert.True(views.OfType<ReplicateDialogView>().Single().IsVisible);
        Assert.False(views.OfType<DistributeDialogView>().Single().IsVisible);
        // The mirror button is found by its label and must be bound to the editor's own command
        // instance.
        var mirror = views.OfType<Button>().Single(b => b.Content as string == "Espelhar ↔");
        Assert.Same(page.Editor.MirrorSelectionCommand, mirror.Command);
        window.Close();
    }

    [Fact]
    public void A_rectangle_drawn_in_a_rotated_group_gets_the_default_stroke_in_mm()
    {
        // A scale of 2 (with a quarter turn) makes one parent unit 2 mm, so the default millimetre
        // stroke is written as half that in parent units.
        var parentToMm = Matrix.CreateScale(2, 2) * Matrix.CreateRotation(Math.PI / 2);
        var rect = SvgShapeFactory.CreateRectangle(new Point(0, 0), new Point(10, 10), parentToMm)!;
        Assert.Equal(SvgShapeFactory.StrokeWidthMm / 2, rect.StrokeWidth.Value, 4);
    }

    [Fact]
    public void Text_runs_follow_document_order_around_a_tspan()
    {
        var doc = SvgDocument.FromSvg<SvgDocument>("<svg xmlns='http://www.w3.org/2000/svg'><text x='0' y='10'>a<tspan>b</tspan>c</text></svg>");
        var text = doc.Children.OfType<SvgText>().Single();
        // Runs come back in document order: the text before the tspan, the tspan's text, then the
        // tail after it.
        Assert.Equal(["a", "b", "c"], SvgElementGeometryBuilder.EnumerateTextRuns(text).Select(r => r.Content.Trim()));
    }
}
