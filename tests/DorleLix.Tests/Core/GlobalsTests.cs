/*
 * Checks process-wide state kept in Globals, TutorialFirstRun and MachineActivity. Tests that
 * change Globals save the old values and restore them in finally. The "Globals" collection keeps
 * them from running at the same time as other tests in that collection.
 */
using DorleLix.Modules.Shared.Features.Tutorial;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.Core;

[Collection("Globals")]
public class GlobalsTests
{
    [Fact]
    public void Each_module_reads_its_own_settings_line_and_axis()
    {
        var settings = Globals.UserSettings;
        var (type, line) = (Globals.CurrentMachineType, settings.AppSettings.StartupLine);
        try
        {
            // The machine type is the string "Galvo" or "Cartesiano", and it selects which
            // settings object GCodeSettings returns, the same instance and not a copy.
            Globals.CurrentMachineType = "Galvo";
            Assert.Same(settings.GCodeSettingsGalvo, Globals.GCodeSettings);
            Globals.CurrentMachineType = "Cartesiano";
            Assert.Same(settings.GCodeSettingsCartesian, Globals.GCodeSettings);

            // The startup line "Ultra" applies to the galvo module only; the cartesian module has
            // no line.
            settings.AppSettings.StartupLine = "Ultra";
            Assert.Equal(MachineLine.Ultra, Globals.MachineLineOf(MachineType.Galvo));
            Assert.Equal(MachineLine.None, Globals.MachineLineOf(MachineType.Cartesian));

            // The vertical axis stays Y while the rotary axis is disabled, and becomes the rotary
            // letter once it is enabled.
            Globals.CartesianSessionRotaryAxisLetter = 'A';
            Globals.CartesianSessionRotaryAxisEnabled = false;
            Assert.Equal('Y', Globals.VerticalAxisLetter);
            Globals.CartesianSessionRotaryAxisEnabled = true;
            Assert.Equal('A', Globals.VerticalAxisLetter);
        }
        finally
        {
            (Globals.CurrentMachineType, settings.AppSettings.StartupLine) = (type, line);
            Globals.CartesianSessionRotaryAxisEnabled = false;
            Globals.CartesianSessionRotaryAxisLetter = 'Z';
        }
    }

    [Fact]
    public void Tutorial_opens_by_itself_only_on_a_new_installation()
    {
        var fresh = new DorleLix.Modules.Shared.Utils.SettingsManager.AppSettings();
        // Only settings without an existing settings file start the tutorial by themselves.
        TutorialFirstRun.Resolve(fresh, settingsFileExisted: false);
        Assert.True(TutorialFirstRun.ShouldAutoStart(fresh));

        var existing = new DorleLix.Modules.Shared.Utils.SettingsManager.AppSettings();
        TutorialFirstRun.Resolve(existing, settingsFileExisted: true);
        Assert.False(TutorialFirstRun.ShouldAutoStart(existing));
    }

    [Fact]
    public void Machine_is_busy_while_any_module_reports_a_job()
    {
        var changes = new List<bool>();
        void OnChanged(bool busy) => changes.Add(busy);
        MachineActivity.BusyChanged += OnChanged;
        try
        {
            // Busy lasts while any key still has a job: core-a ending while core-b runs keeps the
            // machine busy.
            MachineActivity.Report("core-a", true);
            MachineActivity.Report("core-b", true);
            MachineActivity.Report("core-a", false);
            Assert.True(MachineActivity.IsBusy);
            MachineActivity.Report("core-b", false);
            // Four reports raise BusyChanged only twice, once when the machine becomes busy and
            // once when it becomes idle.
            Assert.Equal(new[] { true, false }, changes);
        }
        finally
        {
            // Unsubscribes so the static event does not keep this handler for later tests.
            MachineActivity.BusyChanged -= OnChanged;
        }
    }
}
