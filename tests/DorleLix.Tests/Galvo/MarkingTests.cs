using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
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

    [AvaloniaFact(Timeout = 90000)]
    public async Task Marks_the_workspace_layers_with_their_parameters_cancels_frames_and_runs_the_conveyor()
    {
        var marked = new List<string>();
        void OnLog(string line) { if (line.StartsWith("INFO: marked ")) lock (marked) marked.Add(line[13..]); }
        var session = new AppSession();
        var page = await ConnectedAsync(session);
        var execution = ExecutionPage(session);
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
        }
        finally
        {
            _backend.OnLog -= OnLog;
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
    }
}
