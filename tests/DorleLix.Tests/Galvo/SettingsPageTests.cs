using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Galvo.Pages.Settings;
using DorleLix.Modules.Galvo.Pages.Settings.Components;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using Xunit;

namespace DorleLix.Tests.Galvo;

/// <summary>The Galvo settings page over its view model, built as the app's DI builds it (no
/// updater, no account).</summary>
public class SettingsPageTests
{
    [AvaloniaFact]
    public void Choosing_a_section_shows_its_view_over_the_settings()
    {
        var vm = new SettingsViewModel(null!, new TutorialViewModel(() => Globals.UserSettings.AppSettings, () => { }), null!);
        var window = new Window { Content = new SettingsView { DataContext = vm } };
        window.Show();

        vm.SelectedSection = vm.LayerDefaultsSection;
        Dispatcher.UIThread.RunJobs();

        var layers = window.GetVisualDescendants().OfType<LayerDefaultsSettingsView>().Single();
        Assert.True(layers.IsVisible);
        Assert.False(window.GetVisualDescendants().OfType<GeneralSettingsView>().Single().IsVisible);
        var speed = layers.GetVisualDescendants().OfType<NumericUpDown>()
            .Single(n => ToolTip.GetTip(n) is string tip && tip.StartsWith("Velocidade"));
        Assert.Equal(vm.DefaultVelocity, (int?)speed.Value);

        var before = vm.DefaultVelocity;
        try
        {
            speed.Value = 123;
            Assert.Equal(123, vm.DefaultVelocity);
        }
        finally { vm.DefaultVelocity = before; }
    }
}
