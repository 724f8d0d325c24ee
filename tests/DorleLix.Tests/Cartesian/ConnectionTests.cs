/*
 * Drives the Cartesian connection page and window against the GrblStandIn machine over Wi-Fi and
 * USB. The tests cover reconnecting on start, disconnecting and rescanning; the door, sensor and
 * alarm states the machine reports; and failed or lost connections. Each test waits on page or
 * window state with Until, which polls every 50 ms and fails after its timeout (15 s unless
 * given). The GrblMachine collection keeps these tests from running alongside each other.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

[Collection("GrblMachine")]
public class ConnectionTests
{
    [AvaloniaFact]
    public async Task Reconnects_on_start_disconnects_and_finds_the_machine_again_by_wifi_scan()
    {
        using var machine = new GrblStandIn();
        var app = Globals.UserSettings.AppSettings;
        var reconnect = app.ReestabelecerConexaoGalvoAoAbrirPrograma;
        // With this setting on, InitializeAsync connects the last machine, so the controller is
        // set without any ConnectCommand call. The old value is put back in the finally block.
        app.ReestabelecerConexaoGalvoAoAbrirPrograma = true;
        var session = new AppSession();
        var page = Connections(session);
        try
        {
            await page.InitializeAsync();
            Assert.IsType<CartesianController>(session.Controller);
            // The controller exists once InitializeAsync returns, but the status title turns
            // "Operacional" only after the machine answers, so the title is polled.
            await Until(() => page.MachineStatusTitle == "Operacional");

            await page.DisconnectCommand.Execute(page.Machines[0]);
            Assert.Null(session.Controller);
            Assert.DoesNotContain(page.Machines, m => m.IsConnected);

            // Subscribe starts the scan without awaiting it, and the test then waits until at
            // least one machine has been found.
            page.ScanWifiCommand.Execute().Subscribe();
            await Until(() => page.Machines.Count > 0);
            await page.ConnectCommand.Execute(page.Machines[0]);
            Assert.IsType<CartesianController>(session.Controller);
            // A Wi-Fi connection is expected to store its address as the last connected Wi-Fi
            // machine in the user settings.
            Assert.Equal("127.0.0.1", Globals.UserSettings.ConnectionSettings.UltimoConectadoWiFi);
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
        finally
        {
            app.ReestabelecerConexaoGalvoAoAbrirPrograma = reconnect;
        }
    }

    /// <summary>The Cartesian window's lid and sensor alerts (App's services build it).</summary>
    [AvaloniaFact(Timeout = 60000)]
    public async Task The_window_shows_the_open_lid_the_sensor_error_and_the_alarm_the_machine_reports()
    {
        // "--door-open" makes the machine report an open door from the moment it connects.
        using var machine = new GrblStandIn("--door-open");
        var window = WorkspaceJobs.Shell.Cartesian();
        var page = window.ConnectionsViewModel;
        await page.ConnectCommand.Execute(new DiscoveredMachine("Due Flow 2", "127.0.0.1", MachineModel.DueFlow2, ConnectionType.WiFi));
        try
        {
            await Until(() => window.IsDoorOpen && window.MachineStatusTitle == "Porta Aberta");
            await window.OpenDoorWarningCommand.Execute();
            Assert.True(window.DoorOpenDialog.IsOpen);

            // Type feeds a line to the machine, which changes what it reports: here the door
            // closes and sensor 2 is expected to give the low-water error checked below.
            machine.Type("door close");
            machine.Type("sensor 2");
            await Until(() => !window.IsDoorOpen && window.IsSensorError);
            Assert.StartsWith("Nível de água insuficiente", window.SensorErrorDialog.Message);

            // The connection unlocks the machine ($X) soon after it connects: the alarm comes later.
            await Task.Delay(1000);
            machine.Type("sensor 0");
            machine.Type("alarm");
            await Until(() => !window.IsSensorError && window.MachineStatusTitle == "Alarme");
        }
        finally
        {
            // FirstOrDefault keeps the cleanup from throwing when no machine was ever listed.
            await page.DisconnectCommand.Execute(page.Machines.FirstOrDefault());
        }
    }

    /// <summary>A connection that fails leaves no controller behind and says so; a USB port that
    /// goes away ends the connection.</summary>
    [AvaloniaFact(Timeout = 60000)]
    public async Task A_failed_connection_leaves_no_controller_and_a_lost_usb_port_ends_the_connection()
    {
        var session = new AppSession();
        var page = Connections(session);
        string warning = null;
        page.WarningToastRequested += m => warning = m;
        // A USB machine with an empty address cannot connect, so the page is expected to leave
        // Controller null and raise a warning toast.
        await page.ConnectCommand.Execute(new DiscoveredMachine("Due Flow 2", "", MachineModel.DueFlow2, ConnectionType.Usb));
        Assert.Null(session.Controller);
        Assert.NotNull(warning);

        using var machine = GrblStandIn.OverUsb();
        // Disposed only once the loss is seen: closing the port while its reader still polls the
        // dead device can block.
        var usb = new UsbConnection(machine.SerialPath);
        usb.Connect();
        Assert.True(usb.IsConnected);
        machine.Dispose();
        // Disposing the machine takes its port away, and the connection gets 5 seconds to notice
        // and clear IsConnected.
        await Until(() => !usb.IsConnected, 5);
        usb.Dispose();
    }
}
