using Avalonia;
using Avalonia.Headless.XUnit;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.GCode;
using Xunit;
using static DorleLix.Tests.Galvo.MarkingTests;

namespace DorleLix.Tests.WorkspaceJobs;

[Collection("Globals")]
public class GcodeListTests
{
    private sealed class GcodeDialog : IGcodeFileDialogService
    {
        public string OpenPath, Saved;
        public Task<string> OpenGcodeFileAsync() => Task.FromResult(OpenPath);
        public Task<bool> SaveGcodeFileAsync(string fileName, string gcodeContent) { Saved = gcodeContent; return Task.FromResult(true); }
    }

    [AvaloniaFact(Timeout = 60000)]
    public async Task Workspace_generates_a_job_that_the_list_keeps_tiles_edits_saves_and_removes()
    {
        var dialog = new GcodeDialog();
        var shell = Shell.Cartesian(dialog);
        var gcode = shell.GCodeViewModel;
        string toast = null;
        shell.ToastRequested += m => toast = m;
        shell.SvgViewModel.SelectedSvg = await Shell.OpenAsync(Shell.SquareSvg());

        // Generate from the selected objects (the default): the job opens on the execution page with its layer and travel paths.
        shell.SvgViewModel.LayerManager.ReplaceSelection(shell.SvgViewModel.LayerManager.AllObjects);
        shell.SvgViewModel.ConvertSvgToGcodeCommand.Execute().Subscribe();
        await Shell.Until(() => gcode.ActiveGcodeLayers.Count == 1 || gcode.ErrorDialog.IsOpen);
        Assert.False(gcode.ErrorDialog.IsOpen, gcode.ErrorDialog.Message);
        Assert.Same(gcode, shell.CurrentView);
        var job = gcode.SelectedSvg;
        // The 10 mm square at 50% (S555) and speed 20 (F1050), placed on the work area.
        string generated = File.ReadAllText(job.TempGcodePath);
        Assert.Contains("S555", generated);
        Assert.Contains("F1050", generated);
        var (x0, _, x1, _) = Frame(generated);
        Assert.Equal(10, x1 - x0, 3);
        Assert.NotNull(gcode.LaserTravelPathGeometry);
        gcode.ToggleLaserTravelPathCommand.Execute().Subscribe();
        Assert.True(gcode.ShowLaserTravelPath);

        // Layer parameters are written into the job, its S words too.
        gcode.ActiveGcodeLayers[0].PowerPercent = 80;
        await gcode.ApplyLayerParametersCommand.Execute(gcode.ActiveGcodeLayers[0]);
        Assert.Equal(80, new GCodeLayerService().ReadLayerParameterSummary(job.TempGcodePath).Single().PowerPercent);
        Assert.DoesNotContain("S555", File.ReadAllText(job.TempGcodePath));

        // Tile 1 x 2 with a 5 mm gap: the job grows to 25 mm wide.
        gcode.ReplicateGcodeCommand.Execute().Subscribe();
        Assert.True(gcode.ReplicateDialog.IsOpen);
        (gcode.ReplicateDialog.Rows, gcode.ReplicateDialog.Columns, gcode.ReplicateDialog.GapMm) = (1, 2, 5);
        gcode.ReplicateDialog.ConfirmCommand.Execute().Subscribe();
        Assert.Contains("2 ladrilhos", toast);
        Assert.Equal(x0 + 25, Frame(File.ReadAllText(job.TempGcodePath)).X1, 3);

        // On the page as the window shows it, drag the job 40 mm right and 60 mm down, then keep it
        // in the list: it stays where it was dropped and its placement goes back to zero.
        var view = new DorleLix.Modules.Cartesian.Pages.Gcode.GCodeView { DataContext = gcode };
        new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 }.Show();
        await Shell.Until(() => Drawn(view) is { Width: > 24 });
        var drop = Drawn(view).Center + new Point(40, 60);
        Drag(gcode.CanvasEditor, Drawn(view).Center, drop);
        await Shell.Until(() => Point.Distance(Drawn(view).Center, drop) < 1);
        await gcode.SaveToGcodeListCommand.Execute();
        var listed = Assert.Single(gcode.GcodeFiles);
        await Task.Delay(600);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.True(Point.Distance(Drawn(view).Center, drop) < 1, $"kept job drawn at {Drawn(view)}");
        Assert.Equal(GCodePlacement.Identity, gcode.CameraExecutionSettings.Placement);

        // Rename it from the page's list, save it through the dialog (the file that is sent).
        var files = gcode.FileDropdownViewModel;
        files.RenameSelectedCommand.Execute("Tampa").Subscribe();
        Assert.Equal("Tampa", listed.Name);
        gcode.SaveGcodeCommand.Execute().Subscribe();
        await Shell.Until(() => dialog.Saved != null);
        Assert.Equal(x0 + 65, XWords(dialog.Saved).Max(), 1);

        // A file that isn't G-code is refused and leaves the list. Then load the saved job back
        // from a file, reopen the listed one from the list and remove it.
        string folder = Directory.CreateTempSubdirectory("gcode").FullName;
        dialog.OpenPath = Path.Combine(folder, "Lixo.g");
        File.WriteAllText(dialog.OpenPath, "isto não é um trabalho\n");
        await gcode.LoadGcodeCommand.Execute();
        Assert.True(gcode.ErrorDialog.IsOpen);
        Assert.Single(gcode.GcodeFiles);
        gcode.ErrorDialog.OkCommand.Execute().Subscribe();
        dialog.OpenPath = Path.Combine(folder, "Tampa.g");
        File.WriteAllText(dialog.OpenPath, dialog.Saved);
        await gcode.LoadGcodeCommand.Execute();
        Assert.Equal(2, gcode.GcodeFiles.Count);
        files.SelectedFile = listed;
        files.OpenSelectedCommand.Execute().Subscribe();
        Assert.Same(listed, gcode.SelectedSvg);
        Assert.Equal(80, Assert.Single(gcode.ActiveGcodeLayers).PowerPercent);
        // Dragged past the work area's right edge it is out of bounds, its box still on it.
        await Shell.Until(() => Point.Distance(Drawn(view).Center, drop) < 1);
        Drag(gcode.CanvasEditor, drop, drop + new Point(350, 0));
        await Shell.Until(() => gcode.IsGcodeOutOfBounds && Point.Distance(Drawn(view).Center, drop + new Point(350, 0)) < 1);
        Assert.True(Point.Distance(Box(view).Center, Drawn(view).Center) < 1, $"box {Box(view)}, job {Drawn(view)}");
        gcode.CameraExecutionSettings.Placement = GCodePlacement.Identity;
        var removing = files.RemoveSelectedCommand.Execute(listed).ToTask();
        gcode.UnsavedChangesDialog.FecharSemSalvarCommand.Execute().Subscribe();
        await removing;
        Assert.Equal("Tampa", Assert.Single(gcode.GcodeFiles).Name);
        Assert.Null(gcode.SelectedSvg);

        // A loaded half circle turned a quarter and doubled: its centre offset turns and grows with
        // its end points, so the saved arc still ends on its circle (start 20,-40, end 20,0, centre 20,-20).
        dialog.OpenPath = Path.Combine(folder, "Arco.g");
        File.WriteAllText(dialog.OpenPath, "M3 S0\nG0X0Y0\nS500\nG2X20Y0I10J0F1000\nM5 S0\n");
        await gcode.LoadGcodeCommand.Execute();
        gcode.CameraExecutionSettings.Placement = new GCodePlacement(0, 0, 90, 2);
        dialog.Saved = null;
        await Task.Delay(600);
        gcode.SaveGcodeCommand.Execute().Subscribe();
        await Shell.Until(() => dialog.Saved != null);
        var arc = System.Text.RegularExpressions.Regex.Match(dialog.Saved, @"G2X20\.000Y0\.000I(-?[\d.]+)J(-?[\d.]+)");
        double W(int i) => double.Parse(arc.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(arc.Success, dialog.Saved);
        Assert.Equal(0, W(1), 3);
        Assert.Equal(20, W(2), 3);
        gcode.CameraExecutionSettings.Placement = GCodePlacement.Identity;
        UserGcodeFiles.Instance.ClearAll();
        await UserSvgFiles.Instance.UnloadAllSvgFiles();
    }

    private static (double X0, double Y0, double X1, double Y1) Frame(string gcode)
    {
        var m = System.Text.RegularExpressions.Regex.Match(gcode, @"; Frame: X0=(\S+) Y0=(\S+) X1=(\S+) Y1=(\S+)");
        double D(int i) => double.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
        return (D(1), D(2), D(3), D(4));
    }
}
