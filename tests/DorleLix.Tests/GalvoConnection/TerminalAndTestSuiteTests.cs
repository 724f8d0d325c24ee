/*
 * Connects with fresh app data and opens the terminal through the page's shortcut, then checks
 * that both sent and received traffic shows. It runs the whole machine test suite under a
 * signed-out account, answering its dialogs, and expects only the file communication test to fall
 * short on a fresh backend. The Bluetooth address and name, which connecting saves, are put back
 * in finally.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Shared.Components.MachineTests;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using GalvoGarritixDLL;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;
using static DorleLix.Tests.GalvoConnection.GalvoPages;

namespace DorleLix.Tests.GalvoConnection;

[Collection(nameof(GalvoApiService))]
public class TerminalAndTestSuiteTests
{
    [AvaloniaFact(Timeout = 60000)]
    public async Task Terminal_shows_the_backend_traffic_and_the_test_suite_runs_behind_its_gate()
    {
        using var data = FreshAppData();
        var saved = Globals.UserSettings.ConnectionSettings;
        var (address, name) = (saved.EspBluetoothAddress, saved.EspBluetoothName);
        var page = await ConnectedAsync(new AppSession());
        var settings = page.MachineSettings;
        try
        {
            // The header's terminal shortcut opens the connected machine's terminal tab.
            Assert.True(await page.OpenTerminalForConnectedMachineAsync());
            // The shortcut selects the terminal by its index, 8.
            Assert.Equal(8, settings.SelectedSettingsTabIndex);
            await settings.RefreshZMachineStatusCommand.Execute();
            // Waits for the z/status request; lines in both directions, marked "> " and "< ", must
            // show.
            await Until(() => settings.Terminal.Text.Contains("z/status"));
            Assert.Contains("> ", settings.Terminal.Text);
            Assert.Contains("< ", settings.Terminal.Text);

            // The suite is offered only to company accounts; the page builds it all the same.
            Assert.False(settings.CanAccessTests);
            await settings.ScanEspBluetoothCommand.Execute();
            // The Z module is linked before the run, so the suite's tests can reach it.
            await settings.ConnectSelectedEspBluetoothCommand.Execute();
            var suite = settings.TestSuite;
            // Subscribe starts the run without waiting; the loop below answers dialogs as they
            // open.
            suite.RunAllTestsCommand.Execute().Subscribe();
            await Until(() =>
            {
                foreach (var dialog in new[] { suite.PhysicalTestsSafetyDialog, suite.TestConfirmationDialog })
                    if (dialog.IsOpen) dialog.YesCommand.Execute().Subscribe();
                return !suite.IsRunningTests;
            }, 30);
            // A fresh backend holds no settings or correction file yet.
            Assert.Equal(["comunicacao.arquivos"], suite.Tests.Where(t => t.Status != MachineTestStatus.Passou).Select(t => t.Id));
            // Ten tests in all, nine of them passing.
            Assert.Equal(10, suite.Tests.Count);
        }
        finally
        {
            (saved.EspBluetoothAddress, saved.EspBluetoothName) = (address, name);
            await page.DisconnectCommand.Execute(page.Machines[0]);
        }
    }
}
