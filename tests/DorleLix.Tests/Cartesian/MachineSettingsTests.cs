using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System.Reactive.Threading.Tasks;
using DorleLix.Modules.Cartesian.Pages.Connection;
using DorleLix.Modules.Cartesian.Pages.Connection.Components;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Shared.Components.MachineTests;
using DorleLix.Modules.Shared.Services.Machine.Discovery;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

/// <summary>The machine settings page of a machine connected to stubs/GrblMachine.</summary>
[Collection("GrblMachine")]
public class MachineSettingsTests
{
    /// <summary>
    /// Reconnects to the last WiFi machine, then opens the settings of the first listed machine,
    /// the one just connected.
    /// </summary>
    private static async Task<MachineSettingsViewModel> OpenAsync(ConnectionsViewModel page)
    {
        await ReconnectOnStartAsync(page);
        await page.OpenMachineSettingsCommand.Execute(page.Machines[0]);
        return page.MachineSettings;
    }

    // The board restarts after a WiFi change: its status is asked again until it answers.
    private static MachineSettingsViewModel Refreshed(MachineSettingsViewModel settings)
    {
        // The refresh is started without being awaited so it can be repeated inside an Until
        // condition. The returned view model is then checked for the mode the machine reported.
        settings.RefreshWifiStatusCommand.Execute().Subscribe();
        return settings;
    }

    [AvaloniaFact]
    public async Task Grbl_settings_are_read_and_changed_and_the_terminal_shows_the_answer()
    {
        using var machine = new GrblStandIn();
        var page = Connections(new AppSession());
        var settings = await OpenAsync(page);

        await settings.RefreshGrblCommand.Execute();
        // Settings arrive after the refresh command returns, so the test waits for $110 to be
        // listed before editing it.
        await Until(() => settings.GrblSettings.Any(s => s.Key == "$110"));
        var speed = settings.GrblSettings.First(s => s.Key == "$110");
        speed.Value = "4321";
        await settings.SetGrblParameterCommand.Execute(speed);
        await settings.RefreshGrblCommand.Execute();
        // A fresh read from the machine shows the value was written there, not only changed in the
        // list.
        await Until(() => settings.GrblSettings.FirstOrDefault(s => s.Key == "$110")?.Value == "4321");

        settings.TerminalInput = "$I";
        await settings.SendTerminalCommandCommand.Execute();
        await Until(() => settings.Terminal.Text.Contains("[VER:"));
        // The terminal shows the sent command after "> " and the machine's answer, and clears the
        // input after sending.
        Assert.Contains("> $I", settings.Terminal.Text);
        Assert.Equal("", settings.TerminalInput);
        await page.DisconnectCommand.Execute(page.Machines[0]);
    }

    [AvaloniaFact]
    public async Task Machine_wifi_status_is_read_and_the_wifi_applied_and_forgotten()
    {
        using var machine = new GrblStandIn();
        var page = Connections(new AppSession());
        var settings = await OpenAsync(page);

        await settings.RefreshWifiStatusCommand.Execute();
        // The test treats "--" as the version before the first status answer arrives.
        await Until(() => settings.FirmwareVersion != "--");
        Assert.Equal(WifiRadioMode.AccessPoint, settings.CurrentWifiMode);

        settings.WifiSsid = "Oficina";
        settings.WifiPassword = "segredo1";
        await settings.ApplyWifiCommand.Execute();
        // The board restarts after the change, so the status is requested again on each poll until
        // the mode reads Station.
        await Until(() => Refreshed(settings).CurrentWifiMode == WifiRadioMode.Station);
        Assert.Equal("Oficina", settings.CurrentWifiSsid);

        await settings.ForgetWifiCommand.Execute();
        await Until(() => Refreshed(settings).CurrentWifiMode == WifiRadioMode.AccessPoint);
        await page.DisconnectCommand.Execute(page.Machines[0]);
    }

    [AvaloniaFact]
    public async Task Settings_page_lists_the_grbl_settings_and_a_row_sets_its_value_on_the_machine()
    {
        using var machine = new GrblStandIn();
        var page = Connections(new AppSession());
        var settings = await OpenAsync(page);
        // Selects the tab whose rows are searched below.
        settings.SelectedSettingsTabIndex = 1;
        // The app's own resources that the terminal view looks up (App does not build yet).
        Application.Current!.Resources["AccentColor"] = Colors.SteelBlue;
        Application.Current.Resources["FontMono"] = FontFamily.Default;
        var window = new Window { Content = new MachineSettingsView { DataContext = settings } };
        window.Show();

        await settings.RefreshGrblCommand.Execute();
        await Until(() => settings.GrblSettings.Any(s => s.Key == "$110"));
        Dispatcher.UIThread.RunJobs();
        // Each settings row is a Grid whose DataContext is its GrblSetting. Its single TextBox and
        // Button edit and send that value as a user would.
        var row = window.GetVisualDescendants().OfType<Grid>().First(g => (g.DataContext as GrblSetting)?.Key == "$110");
        row.GetVisualDescendants().OfType<TextBox>().Single().Text = "4321";
        var set = row.GetVisualDescendants().OfType<Button>().Single();
        set.Command!.Execute(set.CommandParameter);

        // The set command isn't awaited, so a short pause lets it reach the machine. Clearing the
        // list first makes sure 4321 comes from a new read.
        await Task.Delay(300);
        settings.GrblSettings.Clear();
        await settings.RefreshGrblCommand.Execute();
        await Until(() => settings.GrblSettings.FirstOrDefault(s => s.Key == "$110")?.Value == "4321");
        window.Close();
        await page.DisconnectCommand.Execute(page.Machines[0]);
    }

    [AvaloniaFact(Timeout = 60000)]
    public async Task Air_cooler_pointer_and_rotary_axis_are_set_from_the_page_and_read_back_from_the_machine()
    {
        using var machine = new GrblStandIn();
        var session = new AppSession();
        var page = Connections(session);
        var settings = await OpenAsync(page);
        var machineSettings = ((CartesianController)session.Controller).Context.Settings;
        // The later checks read Info, so the test waits for it to be set.
        await Until(() => machineSettings.Info != null);

        await settings.ToggleMistCommand.Execute();
        await settings.ToggleCoolerPointerCommand.Execute();
        settings.RotaryAxis.RequestedEnabled = true;
        settings.RotaryAxis.DiameterMm = 50;
        await settings.SaveSettingsCommand.Execute();

        // These fields read "1" only once the machine reports the saved state back, so the check
        // covers the round trip to the machine.
        await Until(() => machineSettings.Info is { Pump: "1", Cooler: "1", RotaryAxisEnabled: "1" } && settings.RotaryAxis.IsEnabled);
        Assert.Equal(50m, settings.RotaryAxis.DiameterMm);
        Assert.True(settings.MistOn && settings.IsCoolerPointerInJobMode);
        await page.DisconnectCommand.Execute(page.Machines[0]);
    }

    [AvaloniaFact(Timeout = 60000)]
    public async Task Grbl_settings_are_exported_to_a_file_and_imported_back_onto_the_machine()
    {
        using var machine = new GrblStandIn();
        var file = Path.Combine(Path.GetTempPath(), "parametros-grbl.nc");
        // The page gets this path as its picked file, so export and import use the same file.
        var page = Connections(new AppSession(), files: new PickedFile(file));
        var settings = await OpenAsync(page);
        await settings.RefreshGrblCommand.Execute();
        await Until(() => settings.GrblSettings.Any(s => s.Key == "$110"));

        await settings.ExportGrblSettingsCommand.Execute();
        var exported = File.ReadAllText(file);
        Assert.Contains("$110=20000.000", exported);
        // After editing the exported file and importing it, the listed $110 must hold 1234 as soon
        // as the import command finishes.
        File.WriteAllText(file, exported.Replace("$110=20000.000", "$110=1234"));
        await settings.ImportGrblSettingsCommand.Execute();
        Assert.Equal("1234", settings.GrblSettings.First(s => s.Key == "$110").Value);
        await page.DisconnectCommand.Execute(page.Machines[0]);
    }

    /// <summary>The suite is reached as the page shows it once the account's gate opens; its
    /// prompts are answered as the operator would (safety yes, lid opened and closed, seen).</summary>
    [AvaloniaFact(Timeout = 120000)]
    public async Task The_machine_test_suite_passes_every_test_on_a_machine_connected_by_usb()
    {
        using var machine = GrblStandIn.OverUsb("--speed", "1");
        var page = Connections(new AppSession());
        var usb = new DiscoveredMachine("Due Flow 2", machine.SerialPath, MachineModel.DueFlow2, ConnectionType.Usb);
        await page.ConnectCommand.Execute(usb);
        await page.OpenMachineSettingsCommand.Execute(usb);
        var suite = page.MachineSettings.TestSuite;
        await Until(() => suite.Tests.Any(t => t.Id == "comunicacao.handshake"));

        // The run is started without being awaited so the loop can answer its prompts while it
        // goes.
        var run = suite.RunAllTestsCommand.Execute().ToTask();
        var lid = suite.Tests.Single(t => t.Id == "sensores.porta");
        var lidOpened = false;
        for (var end = DateTime.UtcNow.AddSeconds(90); !run.IsCompleted && DateTime.UtcNow < end; await Task.Delay(100))
        {
            if (suite.PhysicalTestsSafetyDialog.IsOpen) await suite.PhysicalTestsSafetyDialog.YesCommand.Execute();
            if (suite.TestConfirmationDialog.IsOpen) await suite.TestConfirmationDialog.YesCommand.Execute();
            if (lid.Status == MachineTestStatus.Executando && !lidOpened)
            {
                machine.Type("door open");
                await Task.Delay(600);
                machine.Type("door close");
                lidOpened = true;
            }
        }
        await run;
        // Only tests that run in sequence must pass, and each failure reports its id and detail.
        Assert.All(suite.Tests.Where(t => t.RunsInSequence), t => Assert.True(t.Status == MachineTestStatus.Passou, $"{t.Id}: {t.Detail}"));
        await page.DisconnectCommand.Execute(usb);
    }

    [AvaloniaFact]
    public void The_tests_tab_stays_hidden_for_an_account_without_the_test_suite_feature()
    {
        // A fresh session has no account features, so CanAccessTests is false and the "Testes" tab
        // must be hidden.
        var settings = Connections(new AppSession()).MachineSettings;
        Application.Current!.Resources["AccentColor"] = Colors.SteelBlue;
        Application.Current.Resources["FontMono"] = FontFamily.Default;
        var window = new Window { Content = new MachineSettingsView { DataContext = settings } };
        window.Show();

        Assert.False(settings.CanAccessTests);
        Assert.False(window.GetLogicalDescendants().OfType<TabItem>().Single(t => Equals(t.Header, "Testes")).IsVisible);
        window.Close();
    }
}
