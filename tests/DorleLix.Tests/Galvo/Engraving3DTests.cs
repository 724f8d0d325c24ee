/*
 * Drives the 3D engraving view model against the shared backend process. It connects a session,
 * then feeds two zips through a queued picker: the first has no parametros.json and must raise the
 * error dialog, and the second holds four layers. With the second zip it runs the job through
 * pause and resume and checks where Z and the power end up. It then runs the job again and cancels
 * it. The collection attribute groups it with the other tests that use the same GalvoApiService
 * instance, so xUnit never runs them in parallel.
 */
using System.IO.Compression;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Pages.Engraving3D;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Services.Session;
using GalvoGarritixDLL;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;
using static DorleLix.Tests.GalvoConnection.GalvoPages;

namespace DorleLix.Tests.Galvo;

/// <summary>Job 5: a layered 3D job from a zip, on the backend stand-in.</summary>
[Collection(nameof(GalvoApiService))]
public class Engraving3DTests
{
    /// <summary>
    /// The process-wide singleton; the final Z position and controller power are read from it after
    /// the job.
    /// </summary>
    private readonly GalvoApiService _backend = GalvoApiService.Instance;

    /// <summary>Four layers, power 60% down to 30%, the Z axis 1 mm up every two layers.</summary>
    private static string LayeredZip()
    {
        // CreateTempSubdirectory makes a new unique folder on every call, so repeated runs never
        // collide on peca.zip.
        var dir = Directory.CreateTempSubdirectory("galvo-3d").FullName;
        var zip = Path.Combine(dir, "peca.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // Each writer is disposed before the next entry is created, because a ZipArchive in Create
        // mode allows only one entry to be open for writing at a time.
        using (var writer = new StreamWriter(archive.CreateEntry("parametros.json").Open()))
            writer.Write("""{"Power":60,"PowerEnd":30,"MarkSpeed":800,"Frequency":30,"StepRiseEveryXLayers":2,"StepRiseMM":1,"ZDirection":"up"}""");
        // The "00" format names the layers camada00 to camada03, and each layer draws a segment to
        // X = i + 1, so no two layers have the same content.
        for (var i = 0; i < 4; i++)
            using (var writer = new StreamWriter(archive.CreateEntry($"camada{i:00}.gcode").Open()))
                writer.Write($"G0 X0 Y0\nG1 X{i + 1} Y0\n");
        return zip;
    }

    [AvaloniaFact(Timeout = 90000)]
    public async Task Loads_the_zip_and_runs_pauses_resumes_and_cancels_the_layers()
    {
        var session = new AppSession();
        var page = await ConnectedAsync(session);
        var picks = new Picks();
        // This zip holds only an empty layer entry and no parametros.json, so loading it must
        // fail.
        var noParameters = Path.Combine(Directory.CreateTempSubdirectory("galvo-3d").FullName, "sem.zip");
        using (var archive = ZipFile.Open(noParameters, ZipArchiveMode.Create))
            archive.CreateEntry("camada00.gcode");
        // Order matters: each LoadZipCommand run takes the next queued path, so the failing zip is
        // loaded first and the layered one second.
        picks.Enqueue(noParameters);
        picks.Enqueue(LayeredZip());
        var engraving = new Engraving3DViewModel(picks, session);
        try
        {
            // A zip without parametros.json: the page shows the error.
            HeadlessApp.LoadAppResources();
            var view = new Engraving3DView { DataContext = engraving };
            var window = new Window { Content = view };
            window.Show();
            // The window is shown first so the dialog view exists in the logical tree, and RunJobs
            // flushes pending UI work before the lookup.
            await engraving.LoadZipCommand.Execute();
            Dispatcher.UIThread.RunJobs();
            var error = view.GetLogicalDescendants().OfType<PopupDialogView>().Single(d => d.DataContext == engraving.ErrorDialog);
            Assert.True(error.IsEffectivelyVisible);
            Assert.Contains("parametros.json", engraving.ErrorDialog.Message);
            // The error dialog is closed here, so the final check that it is closed only reflects
            // what happens after this point.
            engraving.ErrorDialog.OkCommand.Execute().Subscribe();
            window.Close();

            await engraving.LoadZipCommand.Execute();
            // Four camada entries give four layers, and Power and PowerEnd are read from
            // parametros.json.
            Assert.Equal((4, 60, 30), (engraving.TotalLayers, engraving.Power, engraving.PowerEnd));
            await Until(() => ((ICommand)engraving.StartCommand).CanExecute(null));

            engraving.StartCommand.Execute().Subscribe();
            // The job is paused only after at least one frame has begun, so there is a layer in
            // progress to finish.
            await Until(() => engraving.CurrentFrame >= 1);
            engraving.PauseCommand.Execute().Subscribe();
            // The layer being marked finishes; no other starts while paused.
            await Task.Delay(1000);
            // The first delay lets the current layer finish, and the second shows that the frame
            // count no longer moves while paused.
            var pausedAt = engraving.CurrentFrame;
            await Task.Delay(1000);
            Assert.Equal(pausedAt, engraving.CurrentFrame);
            Assert.True(engraving.IsPaused);
            engraving.ResumeCommand.Execute().Subscribe();
            await Until(() => !engraving.IsRunning, 30);
            Assert.Equal(4, engraving.CurrentFrame);
            // Four layers with a 1 mm rise every two layers leave Z at the 1 mm the test expects.
            Assert.Equal(1, (await _backend.GetZStatus()).PositionMm);
            // The last layer is marked at the end of the power ramp.
            Assert.Equal(30, (await _backend.GetParameters()).Controller.Power);

            // The job is started again on the zip already loaded, and it is cancelled once it
            // reaches frame 1.
            engraving.StartCommand.Execute().Subscribe();
            await Until(() => engraving.CurrentFrame == 1);
            engraving.CancelCommand.Execute().Subscribe();
            await Until(() => !engraving.IsRunning, 30);
            Assert.True(engraving.CurrentFrame < 4);
            // After a cancel the start layer is back at 0, and no error has been shown.
            Assert.Equal(0, engraving.StartFromLayer);
            Assert.False(engraving.ErrorDialog.IsOpen, engraving.ErrorDialog.Message);
        }
        finally { await page.DisconnectCommand.Execute(page.Machines[0]); }
    }
}
