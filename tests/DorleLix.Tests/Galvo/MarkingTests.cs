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
    private static Rect Drawn(GCodeView view)
    {
        var field = view.GetVisualDescendants().OfType<Avalonia.Controls.Canvas>().First(c => c.Name == "InnerCanvas");
        Rect OnField(Visual v, Rect r) => r.TransformToAABB(v.TransformToVisual(field)!.Value);
        return view.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>()
            .Where(p => p.DataContext is GCodePreviewLayerVisual && p.Data is not null)
            .Select(p => p.GetSelfAndVisualAncestors().TakeWhile(v => v != field).Where(v => v.ClipToBounds)
                .Aggregate(OnField(p, p.Data.Bounds), (shown, v) => shown.Intersect(OnField(v, new Rect(v.Bounds.Size)))))
            .DefaultIfEmpty().Aggregate((a, b) => a.Union(b));
    }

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

            // The page as the window shows it: a file that isn't G-code is refused and leaves the
            // list; a square centred on the field's (0,0) is then drawn around the field's centre,
            // inside its selection box, and moves where it is dropped.
            HeadlessApp.LoadAppResources();
            var view = new GCodeView { DataContext = execution };
            new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 }.Show();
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
            await Until(() => execution.ActiveGcodeLayers.Count == 1 && Drawn(view) is { Width: > 20 }, 30);
            var field = new Point(execution.WorkArea.HalfWidthMm, execution.WorkArea.HalfHeightMm);
            Assert.True(Point.Distance(Drawn(view).Center, field) < 1, $"drawn at {Drawn(view)}");
            var editor = execution.CanvasEditor;
            Assert.True(editor.PointerDown(field, 1));
            editor.PointerUp(field);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var box = view.GetVisualDescendants().OfType<SvgSelectionLayer>().Single().SelectionBoundsMm;
            Assert.True(box is { } b && Point.Distance(b.Center, Drawn(view).Center) < 1 && Math.Abs(b.Width - Drawn(view).Width) < 1, $"box {box}");
            var dropped = field + new Point(10, 5);
            editor.PointerDown(field, 1);
            editor.PointerMove(dropped, false);
            editor.PointerUp(dropped);
            await Until(() => Point.Distance(Drawn(view).Center, dropped) < 1, 30);
            Assert.False(execution.IsGcodeOutOfBounds);

            // Dragged past the field's edge the job is out of bounds; removing all jobs ends the warning.
            editor.PointerDown(dropped, 1);
            editor.PointerMove(field * 2, false);
            editor.PointerUp(field * 2);
            await Until(() => execution.IsGcodeOutOfBounds, 30);
            var removing = execution.RemoveAllGcodeCommand.Execute().ToTask();
            execution.ClearAllDialog.YesCommand.Execute().Subscribe();
            await removing;
            Assert.Empty(execution.ActiveGcodeLayers);
            Assert.False(execution.IsGcodeOutOfBounds);
        }
        finally
        {
            _backend.OnLog -= OnLog;
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
    }
}
