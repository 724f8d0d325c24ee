using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian.Pages.Gcode;
using DorleLix.Modules.Cartesian.Pages.Gcode.Components;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.GCode;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

/// <summary>The execution page's jog, homing and set-home buttons on a machine connected over WiFi (stubs/GrblMachine).</summary>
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
        var camera = new CameraService();
        var gcode = new GCodeViewModel(session, new ProgressService(), t => new CameraExecutionSettingsViewModel(t, camera, camera),
            new GCodeSelectorViewModel(session), new GCodeLayerService(), new GcodeFileDialogService(new FileDialogService()));
        var position = ((CartesianController)session.Controller).Context.Position;
        await Until(() => ((ICommand)gcode.JogRightCommand).CanExecute(null));

        await gcode.JogRightCommand.Execute();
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
}
