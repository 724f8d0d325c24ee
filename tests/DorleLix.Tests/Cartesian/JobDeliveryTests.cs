/*
 * Tests how a Cartesian job reaches the machine. A table-driven test checks the decision between
 * streaming and running from the SD card. A longer test connects over USB to GrblStandIn's serial
 * path and loads a two-move job. It pauses, resumes and cancels the job while streaming, then
 * turns streaming off and sends the same file to the card. A last test checks that applying
 * outdated layer parameters stops before sending when a layer can't be updated.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

public class JobDeliveryTests
{
    /// <summary>
    /// Rows read (has card, USB, prefers USB streaming → delivery). With no card the job streams.
    /// With a card it runs from the card unless the link is USB and streaming is preferred, so a
    /// preference on a non-USB link still gives the card.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, JobDelivery.Streaming)]
    [InlineData(true, false, true, JobDelivery.SdCard)]
    [InlineData(true, true, false, JobDelivery.SdCard)]
    [InlineData(true, true, true, JobDelivery.Streaming)]
    public void Card_runs_the_job_unless_there_is_none_or_USB_streaming_is_preferred(
        bool hasSdCard, bool isUsb, bool preferUsbStreaming, JobDelivery expected)
    {
        Assert.Equal(expected, CartesianJobDelivery.Decide(hasSdCard, isUsb, preferUsbStreaming));
    }
}

/// <summary>The execution page sends a job to a machine connected by USB (stubs/GrblMachine's serial
/// port, connected by its path as the USB scan would list it).</summary>
[Collection("GrblMachine")]
public class JobSendTests
{
    [AvaloniaFact(Timeout = 90000)]
    public async Task A_streamed_job_pauses_resumes_and_cancels_and_a_job_sent_to_the_card_by_xmodem_runs()
    {
        using var machine = GrblStandIn.OverUsb("--speed", "1");
        var session = new AppSession();
        var page = Connections(session);
        await page.ConnectCommand.Execute(new DiscoveredMachine("Due Flow 2", machine.SerialPath, MachineModel.DueFlow2, ConnectionType.Usb));
        var gcode = Execution(session);
        var job = Path.Combine(Path.GetTempPath(), "linha.gc");
        // The job cuts 60 mm along X and then 30 along Y. X below 60 after cancel shows the first
        // move was cut short, and (60, 30) marks a finished card run.
        File.WriteAllText(job, "G21 G90\nM4 S300\nG1 X60 Y0 F1800\nG1 X60 Y30\nM5\n");
        gcode.LoadGcodeFile(job);
        var states = ((CartesianController)session.Controller).Context.States;
        var position = ((CartesianController)session.Controller).Context.Position;
        var cartesian = Globals.UserSettings.CartesianSettings;
        // The streaming preference is shared user state. It's saved here and restored in finally,
        // so later tests see the original value.
        var streaming = cartesian.ExecutarViaStreamingUsb;
        try
        {
            cartesian.ExecutarViaStreamingUsb = true;
            // The send command is used only once CanExecute turns true for the connected machine
            // and loaded file.
            await Until(() => ((ICommand)gcode.DueItCommand).CanExecute(null));
            await gcode.DueItCommand.Execute().ToTask().WaitAsync(TimeSpan.FromSeconds(20));
            await Until(() => gcode.IsJobRunning);
            await gcode.PauseCommand.Execute();
            await Until(() => gcode.IsJobPaused);
            // With the job held, X must be unchanged half a second later, which shows the hold
            // stopped motion.
            var held = position.X;
            await Task.Delay(500);
            Assert.Equal(held, position.X);
            await gcode.ResumeCommand.Execute();
            // Resume is proven by X moving past the held value while the job runs.
            await Until(() => gcode.IsJobRunning && position.X > held);
            await gcode.CancelWorkCommand.Execute();
            await Until(() => states.CurrentState == MachineState.Idle);
            Assert.True(position.X < 60);

            cartesian.ExecutarViaStreamingUsb = false;
            // With streaming off, the same file goes to the card, and the longer timeout covers
            // the transfer. An open error dialog fails the check with its message.
            await gcode.DueItCommand.Execute().ToTask().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.False(gcode.ErrorDialog.IsOpen, gcode.ErrorDialog.Message);
            await Until(() => gcode.IsJobRunning);
            await Until(() => states.CurrentState == MachineState.Idle && position.X == 60 && position.Y == 30);
        }
        finally
        {
            cartesian.ExecutarViaStreamingUsb = streaming;
            // Unloading the file and disconnecting in finally leave the shared file list and the
            // machine free for the next test, even after a failed assertion.
            UserGcodeFiles.Instance.UnloadGcodeFile(gcode.SelectedSvg);
            await page.DisconnectCommand.Execute(page.Machines.FirstOrDefault());
        }
    }

    /// <summary>"Sim" on the outdated-parameters question sends nothing when a layer can't be updated.</summary>
    [AvaloniaFact(Timeout = 60000)]
    public async Task Apply_and_send_stops_when_a_layer_cannot_be_updated()
    {
        // No machine is connected here. The square SVG is opened as the preview, and the test
        // waits until it has one layer or an error dialog opens.
        var execution = Execution(new AppSession());
        execution.SetSvgAsGcodePreview(await WorkspaceJobs.Shell.OpenAsync(WorkspaceJobs.Shell.SquareSvg()));
        await Until(() => execution.ActiveGcodeLayers.Count == 1 || execution.ErrorDialog.IsOpen, 30);
        // Replacing the layer's temporary G-code and flagging parameter changes makes DueIt ask
        // the outdated-parameters question first.
        File.WriteAllText(execution.SelectedSvg.TempGcodePath, "G0 X0 Y0\n");
        execution.HasLayerParameterChanges = true;
        var send = execution.DueIt();
        await Until(() => execution.LayerParametersOutdatedDialog.IsOpen);
        // Yes starts the update, which fails. The send must end with the update error and leave
        // the changes flag set.
        execution.LayerParametersOutdatedDialog.YesCommand.Execute().Subscribe();
        await send;
        Assert.StartsWith("Não foi possível atualizar a camada", execution.ErrorDialog.Message);
        Assert.True(execution.HasLayerParameterChanges);
    }
}
