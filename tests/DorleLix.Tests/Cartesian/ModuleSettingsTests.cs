/*
 * Checks the Cartesian settings page against the user settings file on disk. A changed default
 * velocity must be saved to the JSON file. Restoring the layer defaults section after its
 * confirmation dialog must put a new GCodeSettings' default back on the page and in the file. The
 * previous values are copied through a JSON round-trip, written back property by property and
 * saved, so the shared file ends as it started.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Cartesian.Pages.Settings;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using DorleLix.Tests.Cloud;
using Xunit;
using static DorleLix.Modules.Shared.Utils.SettingsManager;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cartesian;

/// <summary>The Cartesian settings page over the user settings file.</summary>
[Collection("Globals")]
public class ModuleSettingsTests
{
    /// <summary>
    /// Reads DefaultVelocity from the file itself, so a match proves the value was saved and not
    /// only set in memory.
    /// </summary>
    private static int? SavedVelocity() => JsonDocument.Parse(File.ReadAllText(Common.CaminhosArquivos.UserSettings))
        .RootElement.GetProperty("GCodeSettingsCartesian").GetProperty("DefaultVelocity").GetInt32();

    [AvaloniaFact(Timeout = 30000)]
    public async Task A_changed_layer_default_is_saved_and_restoring_the_section_brings_back_the_factory_value()
    {
        var gcode = Globals.UserSettings.GCodeSettingsCartesian;
        var before = JsonSerializer.Deserialize<GCodeSettings>(JsonSerializer.Serialize(gcode));
        var api = new ApoloApiClient();
        var page = new SettingsViewModel(null, new TutorialViewModel(() => Globals.UserSettings.AppSettings, () => { }),
            new AccountViewModel(new AccountSession(api, new MemoryStore()), api));
        try
        {
            page.DefaultVelocity = 4321;
            // The saved file is checked after switching sections.
            page.SelectedSection = page.GCodeGenerationSection;
            Assert.Equal(4321, SavedVelocity());

            // The restore command is started without being awaited because it finishes only after
            // the confirmation dialog is answered.
            var restoring = page.LayerDefaultsSection.RestoreDefaultsCommand.Execute().ToTask();
            await Until(() => page.RestoreDefaultsConfirmationDialog.IsOpen);
            await page.RestoreDefaultsConfirmationDialog.YesCommand.Execute();
            await restoring;
            Assert.Equal(new GCodeSettings().DefaultVelocity, page.DefaultVelocity);
            Assert.Equal(new GCodeSettings().DefaultVelocity, SavedVelocity());
        }
        finally
        {
            foreach (var property in typeof(GCodeSettings).GetProperties().Where(p => p.CanWrite))
                property.SetValue(gcode, property.GetValue(before));
            SettingsManager.Instance.Save(Globals.UserSettings);
        }
    }
}
