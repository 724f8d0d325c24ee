/*
 * Drives the Z axis module's Bluetooth link and settings through the settings and execution pages,
 * then reads GalvoApiService's status to confirm each change reached the backend. The first test
 * scans, connects, sends a firmware file picked through the Picks queue and reconnects after the
 * restart. The second writes name, lens, lock and homing, then homes, jogs and focuses. The saved
 * Bluetooth address and name, and the piece thickness, are put back in finally before
 * disconnecting.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using GalvoGarritixDLL;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;
using static DorleLix.Tests.GalvoConnection.GalvoPages;

namespace DorleLix.Tests.GalvoConnection;

/// <summary>The ESP32 (Z axis module) of a connected galvo over Bluetooth, from the settings and
/// execution pages, against the backend.</summary>
[Collection(nameof(GalvoApiService))]
public class EspAndZAxisTests
{
    /// <summary>
    /// The same backend instance the pages talk to, read here to check what they sent.
    /// </summary>
    private readonly GalvoApiService _backend = GalvoApiService.Instance;

    [AvaloniaFact(Timeout = 60000)]
    public async Task Scans_connects_updates_the_firmware_and_disconnects_the_esp32()
    {
        var saved = Globals.UserSettings.ConnectionSettings;
        // Connecting stores the module's address in the user's settings; these copies put it back.
        var (address, name) = (saved.EspBluetoothAddress, saved.EspBluetoothName);
        var picks = new Picks();
        var page = await ConnectedAsync(new AppSession(), picks);
        var settings = page.MachineSettings;
        try
        {
            await settings.ScanEspBluetoothCommand.Execute();
            Assert.Equal("Due Pulsa", settings.SelectedEspBluetoothDevice?.Name);
            await settings.ConnectSelectedEspBluetoothCommand.Execute();
            Assert.True(settings.IsEspBluetoothConnected, settings.EspBluetoothStatusText);
            Assert.Equal("02:00:00:00:00:01", saved.EspBluetoothAddress);

            // 3000 zero bytes in a fresh temp folder; 3000 / 1024 ≈ 2.9 KB, the size the status
            // text shows.
            var firmware = Path.Combine(Directory.CreateTempSubdirectory("esp").FullName, "z.bin");
            File.WriteAllBytes(firmware, new byte[3000]);
            // Queued before the select command, which takes it as the user's pick.
            picks.Enqueue(firmware);
            await settings.SelectEspFirmwareFileCommand.Execute();
            await settings.UpdateEspFirmwareCommand.Execute();
            // The separator swap lets the check pass under either decimal culture.
            Assert.StartsWith("Firmware enviado (2,9 KB", settings.EspFirmwareUpdateStatusText.Replace('.', ','));
            // The ESP32 restarts into the new firmware: the link has to be made again.
            Assert.False((await _backend.GetEspBluetoothStatus()).Connected);

            await settings.ConnectSelectedEspBluetoothCommand.Execute();
            await settings.DisconnectEspBluetoothCommand.Execute();
            Assert.False(settings.IsEspBluetoothConnected);
            Assert.False((await _backend.GetEspBluetoothStatus()).Connected);
        }
        finally
        {
            (saved.EspBluetoothAddress, saved.EspBluetoothName) = (address, name);
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
    }

    [AvaloniaFact(Timeout = 60000)]
    public async Task Z_axis_status_name_settings_jogs_homing_and_focus()
    {
        var gcodeSettings = Globals.GCodeSettingsOf(DorleLix.Modules.Shared.Services.Machine.Utils.Enums.MachineType.Galvo);
        var thickness = gcodeSettings.GalvoPieceThicknessMm;
        var session = new AppSession();
        var page = await ConnectedAsync(session);
        var settings = page.MachineSettings;
        var execution = ExecutionPage(session);
        try
        {
            // The padded name checks that the page trims it before it reaches the backend.
            settings.ZMachineBluetoothName = " Due Pulsa Z ";
            await settings.ApplyZBluetoothNameCommand.Execute();
            (settings.SelectedZLens, settings.IsZMotorLocked, settings.IsZAutoHomingEnabled) = (2, true, true);
            await settings.ApplyZMachineSettingsCommand.Execute();
            var z = await _backend.GetZStatus();
            Assert.Equal<(string, int?, bool?, bool?)>(("Due Pulsa Z", 2, true, true), (z.BluetoothName, z.Lens, z.MotorLocked, z.AutomaticHomingEnabled));
            (settings.SelectedZLens, settings.IsZMotorLocked) = (1, false);
            await settings.RefreshZMachineStatusCommand.Execute();
            Assert.Equal((2, true), (settings.SelectedZLens, settings.IsZMotorLocked));

            // Waits until the execution page allows jogging before homing and jogging.
            await Until(() => ((ICommand)execution.JogUpCommand).CanExecute(null));
            await execution.HomingCommand.Execute();
            await execution.JogUpCommand.Execute();
            // After homing, one jog up reads 10 mm.
            Assert.Equal(10, (await _backend.GetZStatus()).PositionMm);
            await execution.SetFocusCurrentCommand.Execute();
            await execution.JogDownCommand.Execute();
            Assert.Equal("Z: 0.00 mm", execution.CurrentZPositionText.Replace(',', '.'));
            execution.PieceThicknessMm = 2.5m;
            // Auto focus goes to the focus set at 10 mm plus the 2.5 mm piece: 12.50 mm.
            await execution.AutoFocusCommand.Execute();
            Assert.Equal("Z: 12.50 mm", execution.CurrentZPositionText.Replace(',', '.'));
            // The dialog's message serves as the failure text.
            Assert.False(execution.ErrorDialog.IsOpen, execution.ErrorDialog.Message);
        }
        finally
        {
            gcodeSettings.GalvoPieceThicknessMm = thickness;
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
    }
}
