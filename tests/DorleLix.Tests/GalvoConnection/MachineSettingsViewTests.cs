/*
 * Builds the real settings view in a headless window over a signed-out account, with no backend
 * connection. It checks that the terminal and driver shortcuts select the tabs with those headers,
 * and that the tests tab stays hidden.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Galvo.Pages.Connection.Components;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Tests.Cloud;
using Xunit;

namespace DorleLix.Tests.GalvoConnection;

public class MachineSettingsViewTests
{
    // The terminal and driver shortcuts select a tab by its index: the view must put those tabs there.
    [AvaloniaFact]
    public void Terminal_and_driver_shortcuts_open_their_tabs()
    {
        var api = new ApoloApiClient();
        var account = new AccountViewModel(new AccountSession(api, new MemoryStore()), api);
        var settings = new MachineSettingsViewModel(new AppSession(), new FileDialogService(), account, () => { });
        // Put in the application's resources before the view is created.
        Application.Current!.Resources["AccentColor"] = Colors.SteelBlue;
        Application.Current.Resources["FontMono"] = FontFamily.Default;
        var view = new MachineSettingsView { DataContext = settings };
        // Showing the window builds the visual tree that FindDescendantOfType searches.
        new Window { Content = view }.Show();
        var tabs = view.FindDescendantOfType<TabControl>()!;

        settings.OpenTerminalOnly();
        // Runs the queued UI work, so the selection and visibility changes are in place before the
        // checks.
        Dispatcher.UIThread.RunJobs();
        // The test suite's tab stays hidden without a company account.
        Assert.False(tabs.Items.OfType<TabItem>().Single(t => "Testes".Equals(t.Header)).IsVisible);
        Assert.Equal("Terminal", ((TabItem)tabs.SelectedItem!).Header);
        settings.OpenDriverInstallOnly();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Driver", ((TabItem)tabs.SelectedItem!).Header);
    }
}
