using DorleLix.Modules.Cartesian.Pages.Svg;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using Avalonia;
using Svg;

namespace DorleLix.Tests.WorkspaceEdit;

/// <summary>The Cartesian SVG page as the window builds it (the app's services), with the file
/// dialogs answering the file the test names and the canvas's size handed to the editor, as the
/// canvas does. Disposing unloads the page's documents.</summary>
internal sealed class WorkspacePage : ISvgFileDialogService, IAsyncDisposable
{
    private readonly string _machineType = Globals.CurrentMachineType;
    public string Folder { get; } = Directory.CreateTempSubdirectory("workspace").FullName;
    public string Picked { get; set; }
    public SvgViewModel Page { get; }
    public SvgWorkspaceEditorViewModel Editor => Page.Workspace;
    public SvgLayerManagerViewModel Layers => Page.LayerManager;
    public SvgDocument Document => Page.SelectedSvg.Formatter.SvgDoc;

    public WorkspacePage()
    {
        Globals.CurrentMachineType = "Cartesiano";
        new App().Initialize();
        Page = ActivatorUtilities.CreateInstance<SvgViewModel>(App.Services, this);
        Editor.CanvasWidthMm = Page.WorkArea.WidthMm;
        Editor.CanvasHeightMm = Page.WorkArea.HeightMm;
        Page.NewSvgCommand.Execute().Subscribe();
    }

    public string Write(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The objects of the document's layers, the top-level ones first.</summary>
    public List<SvgWorkspaceObject> Objects => Layers.AllObjectsRecursive.ToList();

    /// <summary>Draws with a shape tool as the canvas does: press, drag, release (canvas mm).</summary>
    public SvgElement Draw(SvgCanvasTool tool, double x1, double y1, double x2, double y2)
    {
        Editor.SetToolCommand.Execute(tool).Subscribe();
        Editor.BeginShapeDrag(new Point(x1, y1));
        Editor.UpdateShapeDrag(new Point(x2, y2), false);
        Editor.CommitShapeDrag();
        return Layers.SelectedObject.Element;
    }

    public void Select(params SvgElement[] elements) =>
        Layers.ReplaceSelection(Objects.Where(o => elements.Contains(o.Element)));

    /// <summary>Outline bounds in mm, as the editor measures objects.</summary>
    public Rect Bounds(SvgElement element) => SvgElementGeometryBuilder.Build(element,
        SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(Document, Page.SelectedSvg.Formatter.SvgPath))!.Bounds;

    public Task<string> OpenDrawingFileAsync() => Task.FromResult(Picked);
    public Task<string> OpenImageFileAsync() => Task.FromResult(Picked);
    /// <summary>The SVG text the page last saved.</summary>
    public string Saved { get; private set; }

    public Task<bool> SaveSvgFileAsync(string fileName, string svgContent) { Saved = svgContent; return Task.FromResult(true); }

    public async ValueTask DisposeAsync()
    {
        foreach (var svg in SvgViewModel.SvgFiles.ToList())
            await UserSvgFiles.Instance.UnloadSvgFile(svg);
        Globals.CurrentMachineType = _machineType;
    }
}
