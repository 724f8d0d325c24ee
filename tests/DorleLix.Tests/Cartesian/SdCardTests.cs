using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian.Pages.Gcode.Components;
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
        string opened = null;
        var selector = new GCodeSelectorViewModel(session);
        selector.ConfigureExecutionFileAccess(() => ("quadrado.gc", job, null),
            (name, content) => { opened = content; return Task.CompletedTask; });
        await Until(() => page.MachineStatusTitle == "Operacional");

        await selector.UploadOpenGcodeCommand.Execute();
        Assert.Equal("quadrado.gc foi enviado para o cartão SD.", selector.StatusMessage);
        // A refresh asked while the page's first listing still runs is dropped: list again.
        await Until(() => !selector.IsRefreshingFiles);
        await selector.RefreshSdFilesCommand.Execute();
        var file = Assert.Single(selector.AvailableSdFiles, f => f.FileName.EndsWith("quadrado.gc"));

        await selector.OpenSdFileCommand.Execute(file);
        Assert.Contains("G1 X10 Y10", opened);

        await selector.ExecuteSdFileCommand.Execute(file);
        Assert.Equal("quadrado.gc foi iniciado na máquina.", selector.StatusMessage);

        var deleting = selector.DeleteSdFileCommand.Execute(file).ToTask();
        await Until(() => selector.DeleteSdFileDialog.IsOpen);
        await selector.DeleteSdFileDialog.YesCommand.Execute();
        await deleting;
        Assert.DoesNotContain(selector.AvailableSdFiles, f => f.FileName.EndsWith("quadrado.gc"));
        await page.DisconnectCommand.Execute(page.Machines[0]);
    }
}
