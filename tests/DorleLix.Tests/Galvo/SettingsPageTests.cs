/*
 * Builds the Galvo settings view model with null for its first and third arguments and a tutorial
 * bound to the global settings. The tests check that choosing a section shows its view and that
 * the speed box is bound to DefaultVelocity. They check that changing the startup choice asks
 * about a restart with Yes and No. They also check that leaving a section saves it to the settings
 * file and that restoring defaults resets and saves it. Each test puts back, in finally, the
 * global values it changed, and the "Globals" collection keeps it from running alongside other
 * tests that use those globals.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Galvo.Pages.Settings;
using DorleLix.Modules.Galvo.Pages.Settings.Components;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorleLix.Tests.Galvo;

/// <summary>The Galvo settings page over its view model, built as the app's DI builds it (no
/// updater, no account).</summary>
[Collection("Globals")]
public class SettingsPageTests
{
    [AvaloniaFact]
    public void Choosing_a_section_shows_its_view_over_the_settings()
    {
        var vm = new SettingsViewModel(null!, new TutorialViewModel(() => Globals.UserSettings.AppSettings, () => { }), null!);
        var window = new Window { Content = new SettingsView { DataContext = vm } };
        window.Show();

        vm.SelectedSection = vm.LayerDefaultsSection;
        // RunJobs applies the section change to the views before their visibility is checked.
        Dispatcher.UIThread.RunJobs();

        var layers = window.GetVisualDescendants().OfType<LayerDefaultsSettingsView>().Single();
        Assert.True(layers.IsVisible);
        Assert.False(window.GetVisualDescendants().OfType<GeneralSettingsView>().Single().IsVisible);
        // The speed box is found by a tooltip starting with "Velocidade"; Single fails if no box
        // matches or more than one does.
        var speed = layers.GetVisualDescendants().OfType<NumericUpDown>()
            .Single(n => ToolTip.GetTip(n) is string tip && tip.StartsWith("Velocidade"));
        // NumericUpDown.Value is a nullable decimal, so it is cast to int? to compare it with
        // DefaultVelocity.
        Assert.Equal(vm.DefaultVelocity, (int?)speed.Value);

        var before = vm.DefaultVelocity;
        try
        {
            // Setting the control's value must reach the view model through its binding.
            speed.Value = 123;
            Assert.Equal(123, vm.DefaultVelocity);
        }
        finally { vm.DefaultVelocity = before; }
    }

    [AvaloniaFact]
    public void A_new_startup_choice_offers_the_restart_with_yes_and_no()
    {
        var vm = new SettingsViewModel(null!, new TutorialViewModel(() => Globals.UserSettings.AppSettings, () => { }), null!);
        var before = vm.StartupChoice;
        try
        {
            // Switching between "Ask" and "LastLine" always sets a value different from the
            // current one, so a change is made.
            vm.StartupChoice = before == "Ask" ? "LastLine" : "Ask";
            var dialog = vm.RestartConfirmationDialog;
            Assert.True(dialog.IsOpen);
            Assert.True(dialog.ShowYesButton && dialog.ShowNoButton);
            Assert.False(dialog.ShowOkButton);
            dialog.NoCommand.Execute().Subscribe();
        }
        finally { Globals.UserSettings.AppSettings.StartupChoice = before; }
    }

    [AvaloniaFact(Timeout = 30000)]
    public async Task Leaving_a_section_saves_it_and_restoring_its_defaults_resets_and_saves_it()
    {
        var vm = new SettingsViewModel(null!, new TutorialViewModel(() => Globals.UserSettings.AppSettings, () => { }), null!);
        // Saved reads the settings file from disk on each call, so it shows only what has actually
        // been written.
        int? Saved() => JObject.Parse(File.ReadAllText(Common.CaminhosArquivos.UserSettings))["GCodeSettingsGalvo"]!["DefaultVelocity"]!.Value<int?>();
        // The current settings are serialized so they can be restored, and written back, however
        // the test ends.
        var before = System.Text.Json.JsonSerializer.Serialize(Globals.UserSettings.GCodeSettingsGalvo);
        try
        {
            vm.SelectedSection = vm.LayerDefaultsSection;
            vm.DefaultVelocity = 123;
            // Leaving the layer defaults section is what triggers the save being checked.
            vm.SelectedSection = vm.ViewSection;
            Assert.Equal(123, Saved());

            // The command is started before the dialog is answered because it waits for that
            // answer; ToTask lets the test await it afterwards.
            var restoring = vm.LayerDefaultsSection.RestoreDefaultsCommand.Execute().ToTask();
            Assert.True(vm.RestoreDefaultsConfirmationDialog.ShowYesButton && vm.RestoreDefaultsConfirmationDialog.ShowNoButton);
            vm.RestoreDefaultsConfirmationDialog.YesCommand.Execute().Subscribe();
            await restoring;
            // The restored value equals the default of a newly built GCodeSettings.
            Assert.Equal(new SettingsManager.GCodeSettings().DefaultVelocity, vm.DefaultVelocity);
            Assert.Equal(vm.DefaultVelocity, Saved());
        }
        finally
        {
            Globals.UserSettings.GCodeSettingsGalvo = System.Text.Json.JsonSerializer.Deserialize<SettingsManager.GCodeSettings>(before);
            // Saving again writes the restored settings back to the file, so the file matches its
            // state before the test.
            SettingsManager.Instance.Save(Globals.UserSettings);
        }
    }
}
