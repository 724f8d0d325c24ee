/*
 * Drives the startup splash. The test presses the theme button, ticks "remember" and presses the
 * Flow card, then checks that the Cartesian window opens in the chosen theme and that its header
 * toggles the theme back. A second App start must then open that window directly. The three
 * settings it changes are captured first, and in finally they are restored and saved to disk.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Views;
using Xunit;

namespace DorleLix.Tests.WorkspaceJobs;

[Collection("Globals")]
public class StartTests : IDisposable
{
    private readonly string _machineType = Globals.CurrentMachineType;

    public void Dispose() => Globals.CurrentMachineType = _machineType;

    /// <summary>The splash behind the sign-in panel (the card is pressed directly): the theme button
    /// switches the theme, the Flow card with "remember" ticked opens the Cartesian window, which
    /// follows the theme toggle, and the next start opens that window directly.</summary>
    [AvaloniaFact(Timeout = 60000)]
    public async Task Splash_choice_is_remembered_and_the_next_start_opens_the_Cartesian_window()
    {
        var settings = Globals.UserSettings.AppSettings;
        var saved = (settings.StartupChoice, settings.StartupLine, settings.PreferredTheme);
        try
        {
            Shell.Start();
            (settings.StartupChoice, settings.PreferredTheme) = ("Ask", "Light");
            var splash = new SplashScreen();
            splash.Show();
            splash.FindControl<Button>("ThemeButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal((ThemeVariant.Dark, "Dark"), (splash.RequestedThemeVariant, settings.PreferredTheme));

            CartesianWindow window = null;
            // The splash creates the window itself, so the Loaded class handler captures it. The
            // using removes the handler once the window has opened.
            using (Control.LoadedEvent.AddClassHandler<CartesianWindow>((w, _) => window = w))
            {
                splash.FindControl<CheckBox>("RememberChoiceCheckBox")!.IsChecked = true;
                var card = splash.FindControl<Border>("FlowCard")!;
                // A left-button press is raised straight on the card, with no pointer movement or
                // release.
                card.RaiseEvent(new PointerPressedEventArgs(card, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), splash,
                    new Point(1, 1), 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
                // The window has loaded and the splash has hidden before the remembered choice is
                // read.
                await Shell.Until(() => window != null && !splash.IsVisible);
            }
            Assert.Equal(("Cartesiano", "Flow"), (settings.StartupChoice, settings.StartupLine));
            Assert.Equal(ThemeVariant.Dark, window.ActualThemeVariant);
            ((Modules.Cartesian.CartesianViewModel)window.DataContext!).NavigationHeader.SwitchThemeCommand.Execute().Subscribe();
            Dispatcher.UIThread.RunJobs();
            // The header's toggle flips both the window's theme and the saved preference.
            Assert.Equal((ThemeVariant.Light, "Light"), (window.ActualThemeVariant, settings.PreferredTheme));
            window.Close();

            // These calls follow the app's startup order, so MainWindow reflects the choice
            // remembered above.
            var next = new App { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };
            next.Initialize();
            next.OnFrameworkInitializationCompleted();
            Assert.IsType<CartesianWindow>(((IClassicDesktopStyleApplicationLifetime)next.ApplicationLifetime).MainWindow);
        }
        finally
        {
            (settings.StartupChoice, settings.StartupLine, settings.PreferredTheme) = saved;
            // Saving writes the restored settings to disk, so the remembered choice doesn't make
            // later starts skip the splash.
            SettingsManager.Instance.Save(Globals.UserSettings);
        }
    }
}
