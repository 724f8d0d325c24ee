using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DorleLix.Modules.Galvo.Pages.Gcode;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Services.Session;
using GalvoGarritixDLL;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Tests.Cartesian.CartesianPages;
using static DorleLix.Tests.GalvoConnection.GalvoPages;

namespace DorleLix.Tests.Galvo;

/// <summary>Job 4: the workspace's drawing marked from the execution page on the backend stand-in.</summary>
[Collection(nameof(GalvoApiService))]
public class MarkingTests
{
    private readonly GalvoApiService _backend = GalvoApiService.Instance;

    /// <summary>Two 10 mm squares on two layers: 50% at 200 mm/s and 80% at 400 mm/s.</summary>
    private static string TwoLayerSvg()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("galvo-job").FullName, "Placa.svg");
        File.WriteAllText(path, """
            <svg xmlns="http://www.w3.org/2000/svg" xmlns:inkscape="http://www.inkscape.org/namespaces/inkscape"
                 width="100mm" height="100mm" viewBox="0 0 100 100">
              <g id="layer1" inkscape:groupmode="layer" inkscape:label="Camada 1" inkscape:engrave="0"
                 inkscape:power="50" inkscape:feed="200" inkscape:passes="1">
                <rect x="40" y="40" width="10" height="10" style="fill:none;stroke:#000000;stroke-width:0.1"/>
              </g>
              <g id="layer2" inkscape:groupmode="layer" inkscape:label="Camada 2" inkscape:engrave="0"
                 inkscape:power="80" inkscape:feed="400" inkscape:passes="1">
                <rect x="52" y="40" width="10" height="10" style="fill:none;stroke:#000000;stroke-width:0.1"/>
              </g>
            </svg>
            """);
        return path;
    }

    /// <summary>The drawn job's bounds on the field, in field mm: each path's drawing, cut by the
    /// boxes of the parts between it and the field that clip what they hold.</summary>
    internal static Rect Drawn(Avalonia.Controls.Control view)
    {
        var field = Field(view);
        return view.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>()
            .Where(p => p.DataContext is GCodePreviewLayerVisual && p.Data is not null)
            .Select(p => p.GetSelfAndVisualAncestors().TakeWhile(v => v != field).Where(v => v.ClipToBounds)
                .Aggregate(OnField(field, p, p.Data.Bounds), (shown, v) => shown.Intersect(OnField(field, v, new Rect(v.Bounds.Size)))))
            .DefaultIfEmpty().Aggregate((a, b) => a.Union(b));
    }

    /// <summary>The selection box where the page draws it on the field, in field mm.</summary>
    internal static Rect Box(Avalonia.Controls.Control view)
    {
        var layer = view.GetVisualDescendants().OfType<SvgSelectionLayer>().Single();
        return OnField(Field(view), layer, layer.SelectionBoundsMm ?? default);
    }

    /// <summary>A drag at a zoom where the handles of a selected job lie off its centre.</summary>
    internal static void Drag(GCodeCanvasEditor editor, Point from, Point to)
    {
        editor.PointerDown(from, 20);
        editor.PointerMove(to, false);
        editor.PointerUp(to);
    }

    /// <summary>The values of a G-code text's X words.</summary>
    internal static List<double> XWords(string gcode) =>
        System.Text.RegularExpressions.Regex.Matches(gcode, @"X(-?[\d.]+)")
            .Select(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();

    private static Avalonia.Controls.Canvas Field(Avalonia.Controls.Control view) =>
        view.GetVisualDescendants().OfType<Avalonia.Controls.Canvas>().First(c => c.Name == "InnerCanvas");

    private static Rect OnField(Visual field, Visual v, Rect r) => r.TransformToAABB(v.TransformToVisual(field)!.Value);

    [AvaloniaFact(Timeout = 90000)]
    public async Task Marks_the_workspace_layers_with_their_parameters_cancels_frames_and_runs_the_conveyor()
    {
        var marked = new List<string>();
        void OnLog(string line) { if (line.StartsWith("INFO: marked ")) lock (marked) marked.Add(line[13..]); }
        var session = new AppSession();
        var page = await ConnectedAsync(session);
        var picks = new Picks();
        var execution = ExecutionPage(session, files: picks);
        _backend.OnLog += OnLog;
        try
        {
            // "Prepare to generate" on the workspace opens the drawing as the execution page's job.
            execution.SetSvgAsGcodePreview(await UserSvgFiles.Instance.LoadSvgFileAsync(TwoLayerSvg(), MachineType.Galvo));
            await Until(() => execution.ActiveGcodeLayers.Count == 2 || execution.ErrorDialog.IsOpen, 30);
            Assert.False(execution.ErrorDialog.IsOpen, execution.ErrorDialog.Message);
            await Until(() => ((ICommand)execution.DueItCommand).CanExecute(null));
            _backend.ClearMarkedFilesQueue();

            execution.DueItCommand.Execute().Subscribe();
            await Until(() => execution.LastMarkingStatusMessage.StartsWith("Última gravação: ") && !execution.IsMachineCommandInProgress, 30);
            await Until(() => marked.Count == 2);
            var jobs = _backend.ListMarkedFiles();
            Assert.Equal(marked, jobs.Select(j => j.FilePath));
            Assert.Equal<(float?, float?)>([(50, 200), (80, 400)], jobs.Select(j => (j.Parameters.Controller.Power, j.Parameters.Controller.MarkSpeed)));

            // Cancelling while the first layer marks leaves the second one out.
            marked.Clear();
            execution.DueItCommand.Execute().Subscribe();
            await Until(() => marked.Count == 1);
            execution.CancelWorkCommand.Execute().Subscribe();
            await Until(() => execution.LastMarkingStatusMessage.StartsWith("Gravação cancelada") && !execution.IsMachineCommandInProgress, 30);
            await Task.Delay(600);
            Assert.Single(marked);

            // The red light traces the job's frame until cancelled.
            execution.LightCommand.Execute().Subscribe();
            await Until(() => page.MachineStatusTitle == "Trabalhando");
            execution.CancelWorkCommand.Execute().Subscribe();
            await Until(() => page.MachineStatusTitle == "Operacional");

            await execution.StartConveyorMotorCommand.Execute();
            Assert.True(execution.IsConveyorRunning);
            Assert.True((await _backend.GetConveyorStatusAsync()).Running);
            await execution.StopConveyorMotorCommand.Execute();
            Assert.False((await _backend.GetConveyorStatusAsync()).Running);
            Assert.False(execution.ErrorDialog.IsOpen, execution.ErrorDialog.Message);

            // The page as the window shows it: the workspace's job moved 10 mm right and 5 mm down
            // and kept in the list stays where it was dropped, and its placement goes back to zero.
            HeadlessApp.LoadAppResources();
            var view = new GCodeView { DataContext = execution };
            new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 }.Show();
            var editor = execution.CanvasEditor;
            var placement = execution.CameraExecutionSettings;
            await Until(() => Drawn(view) is { Width: > 20 }, 30);
            var generated = Drawn(view).Center;
            Drag(editor, generated, generated + new Point(10, 5));
            await Until(() => Point.Distance(Drawn(view).Center, generated + new Point(10, 5)) < 1, 30);
            await execution.SaveToGcodeListCommand.Execute();
            await Task.Delay(600);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(Point.Distance(Drawn(view).Center, generated + new Point(10, 5)) < 1, $"kept job drawn at {Drawn(view)}");
            Assert.Equal(GCodePlacement.Identity, placement.Placement);

            // A file that isn't G-code is refused and leaves the list. With the kept job moved again
            // (fields X 10, Y -5), a square centred on the field's (0,0) loads where the fields
            // place it, inside its selection box, moves where it is dropped and is marked there.
            Drag(editor, generated + new Point(10, 5), generated + new Point(20, 10));
            await Until(() => Point.Distance(Drawn(view).Center, generated + new Point(20, 10)) < 1, 30);
            string folder = Directory.CreateTempSubdirectory("galvo-load").FullName;
            picks.Enqueue(Path.Combine(folder, "Lixo.g"));
            picks.Enqueue(Path.Combine(folder, "Quadrado.g"));
            File.WriteAllText(picks.First(), "isto não é um trabalho\n");
            File.WriteAllText(picks.Last(), """
                ;***** Nome Camada: layer1 *****
                ;***** Potencia: 50% | Velocidade: 200 mm/s | Modo: Corte | Passes: 1 *****
                M3 S0
                G1X-20Y-20F5000
                S500
                G1X20Y-20F10000
                G1X20Y20
                G1X-20Y20
                G1X-20Y-20
                M5 S0
                """);
            await execution.LoadGcodeCommand.Execute();
            Assert.True(execution.ErrorDialog.IsOpen);
            Assert.DoesNotContain(execution.GcodeFiles, f => f.Name == "Lixo");
            execution.ErrorDialog.OkCommand.Execute().Subscribe();
            await execution.LoadGcodeCommand.Execute();
            var field = new Point(execution.WorkArea.HalfWidthMm, execution.WorkArea.HalfHeightMm);
            var placed = field + new Point(10, 5);
            await Until(() => execution.LoadedGcodeName == "Quadrado" && Drawn(view) is { Width: > 39 } d && Point.Distance(d.Center, placed) < 1, 30);
            Assert.True(editor.PointerDown(placed, 1));
            editor.PointerUp(placed);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(Point.Distance(Box(view).Center, Drawn(view).Center) < 1 && Math.Abs(Box(view).Width - Drawn(view).Width) < 1, $"box {Box(view)}");
            var dropped = placed + new Point(5, 0);
            Drag(editor, placed, dropped);
            await Until(() => Point.Distance(Drawn(view).Center, dropped) < 1, 30);
            Assert.Equal(15, placement.Placement.X, 1);
            Assert.False(execution.IsGcodeOutOfBounds);
            var xs = XWords(File.ReadAllText(execution.GetActiveGCodePath()));
            Assert.Equal(15, (xs.Min() + xs.Max()) / 2, 1);

            // Dragged past the field's edge the job is out of bounds; removing all jobs ends the warning.
            Drag(editor, dropped, field * 2);
            await Until(() => execution.IsGcodeOutOfBounds, 30);
            var removing = execution.RemoveAllGcodeCommand.Execute().ToTask();
            execution.ClearAllDialog.YesCommand.Execute().Subscribe();
            await removing;
            Assert.Empty(execution.ActiveGcodeLayers);
            Assert.False(execution.IsGcodeOutOfBounds);
            placement.Placement = GCodePlacement.Identity;
        }
        finally
        {
            _backend.OnLog -= OnLog;
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
    }

    /// <summary>"Sim" on the outdated-parameters question sends nothing when a layer can't be updated.</summary>
    [AvaloniaFact(Timeout = 60000)]
    public async Task Apply_and_send_stops_when_a_layer_cannot_be_updated()
    {
        var execution = ExecutionPage(new AppSession());
        execution.SetSvgAsGcodePreview(await UserSvgFiles.Instance.LoadSvgFileAsync(TwoLayerSvg(), MachineType.Galvo));
        await Until(() => execution.ActiveGcodeLayers.Count == 2 || execution.ErrorDialog.IsOpen, 30);
        File.WriteAllText(execution.SelectedSvg.TempGcodePath, "G0 X0 Y0\n");
        execution.HasLayerParameterChanges = true;
        execution.DueIt();
        await Until(() => execution.LayerParametersOutdatedDialog.IsOpen);
        execution.LayerParametersOutdatedDialog.YesCommand.Execute().Subscribe();
        await Until(() => execution.ErrorDialog.IsOpen);
        await Task.Delay(300);
        Assert.StartsWith("Não foi possível atualizar a camada", execution.ErrorDialog.Message);
        Assert.True(execution.HasLayerParameterChanges);
    }
}
