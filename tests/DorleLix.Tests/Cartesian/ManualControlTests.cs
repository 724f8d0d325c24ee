/*
 * Exercises the execution page's manual controls on a machine reached over WiFi through
 * GrblStandIn. Each test reconnects and waits until a command can execute. It then checks the
 * position the controller context reports after each command. The frame test loads a small job,
 * frames and centres it, then locks the motors and reads the lock back from the machine's info
 * report.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Services.Session;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

/// <summary>The execution page's manual controls on a machine connected over WiFi (stubs/GrblMachine).</summary>
[Collection("GrblMachine")]
public class ManualControlTests
{
    [AvaloniaFact]
    public async Task Jogs_move_the_machine_homing_returns_it_to_zero_and_set_home_zeroes_the_work_position()
    {
        using var machine = new GrblStandIn();
        var session = new AppSession();
        var page = Connections(session);
        await ReconnectOnStartAsync(page);
        var gcode = Execution(session);
        var position = ((CartesianController)session.Controller).Context.Position;
        // The test waits until the jog command can execute on the connected machine before
        // jogging.
        await Until(() => ((ICommand)gcode.JogRightCommand).CanExecute(null));

        await gcode.JogRightCommand.Execute();
        // Each jog is expected to move 10 mm. Homing brings X back to 0, and SetHome zeroes Y
        // after the upward jog.
        await Until(() => position.X == 10);
        await gcode.HomingCommand.Execute();
        await Until(() => position.X == 0);
        await gcode.JogUpCommand.Execute();
        await Until(() => position.Y == 10);
        await gcode.SetHomeCommand.Execute();
        await Until(() => position.Y == 0);
        Assert.False(gcode.ErrorDialog.IsOpen);
        await page.DisconnectCommand.Execute(page.Machines[0]);
    }

    [AvaloniaFact(Timeout = 60000)]
    public async Task Frame_runs_around_the_open_job_center_moves_to_its_middle_and_the_motors_stay_locked()
    {
        using var machine = new GrblStandIn();
        var session = new AppSession();
        var page = Connections(session);
        await ReconnectOnStartAsync(page);
        var gcode = Execution(session);
        var job = Path.Combine(Path.GetTempPath(), "moldura.gc");
        // The job's cuts span X 10 to 30 and Y 10 to 20, and the frame and centre positions
        // checked below follow from that box.
        File.WriteAllText(job, "G21 G90\nG0 X10 Y10\nM4 S300\nG1 X10 Y10 F3000\nG1 X30 Y10\nG1 X30 Y20\nM5\n");
        gcode.LoadGcodeFile(job);
        var controller = (CartesianController)session.Controller;
        var position = controller.Context.Position;
        try
        {
            await Until(() => ((ICommand)gcode.FrameCommand).CanExecute(null));
            await gcode.FrameCommand.Execute();
            // The frame starts at the first corner and ends there: (10, 20) with the machine idle.
            await Until(() => !gcode.IsJobRunning && position.X == 10 && position.Y == 20);

            await gcode.CenterCommand.Execute();
            // The centre is the box's middle: X (10 + 30) / 2 = 20 and Y (10 + 20) / 2 = 15.
            await Until(() => position.X == 20 && position.Y == 15);

            await gcode.ToggleMotorLockCommand.Execute();
            Assert.False(gcode.MotorsUnlocked);
            ((CartesianApi)controller.Api).RequestMachineInfo();
            await Until(() => controller.Context.Settings.Info?.MotorsLocked == "1");
            // A shot with the motors locked must not open the error dialog.
            await gcode.ShotCommand.Execute();
            Assert.False(gcode.ErrorDialog.IsOpen);
        }
        finally
        {
            UserGcodeFiles.Instance.UnloadGcodeFile(gcode.SelectedSvg);
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
    }
}
