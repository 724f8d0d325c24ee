using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

/// <summary>The execution page's SD-card list of a machine connected over WiFi (stubs/GrblMachine).</summary>
[Collection("GrblMachine")]
public class SdCardTests
{
    [AvaloniaFact]
    public async Task A_job_is_uploaded_listed_opened_run_and_deleted_on_the_card()
    {
        using var machine = new GrblStandIn();
        var session = new AppSession();
        var page = Connections(session);
        await ReconnectOnStartAsync(page);

        var job = Path.Combine(Path.GetTempPath(), "quadrado.gc");
        File.WriteAllText(job, "G21 G90\nM4 S300\nG1 X10 Y0 F3000\nG1 X10 Y10\nM5\n");
        var execution = Execution(session);
        var selector = execution.SelectorViewModel;
        await Until(() => page.MachineStatusTitle == "Operacional");

        // The job open on the page goes to the card.
        execution.LoadGcodeFile(job);
        var loaded = execution.SelectedSvg;
        await selector.UploadOpenGcodeCommand.Execute();
        // The expected message names quadrado.g, not the .gc file written above.
        Assert.Equal("quadrado.g foi enviado para o cartão SD.", selector.StatusMessage);
        // A refresh asked while the page's first listing still runs is dropped: list again.
        await Until(() => !selector.IsRefreshingFiles);
        await selector.RefreshSdFilesCommand.Execute();
        var file = Assert.Single(selector.AvailableSdFiles, f => f.FileName.EndsWith("quadrado.g"));

        await selector.OpenSdFileCommand.Execute(file);
        // The card's copy is now the page's job.
        Assert.NotSame(loaded, execution.SelectedSvg);
        Assert.Equal("quadrado", execution.SelectedSvg.Name);

        await selector.ExecuteSdFileCommand.Execute(file);
        Assert.Equal("quadrado.g foi iniciado na máquina.", selector.StatusMessage);

        // Deleting waits on a confirmation dialog, so the command starts as a task, the dialog is
        // answered, and only then is it awaited; awaiting it first would never finish.
        var deleting = selector.DeleteSdFileCommand.Execute(file).ToTask();
        await Until(() => selector.DeleteSdFileDialog.IsOpen);
        await selector.DeleteSdFileDialog.YesCommand.Execute();
        await deleting;
        Assert.DoesNotContain(selector.AvailableSdFiles, f => f.FileName.EndsWith("quadrado.g"));
        await page.DisconnectCommand.Execute(page.Machines[0]);
        // Empties the UserGcodeFiles instance so the loaded job is not left behind.
        UserGcodeFiles.Instance.ClearAll();
    }
}
