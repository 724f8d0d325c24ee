/*
 * Saves the global user settings through the shared SettingsManager whenever this settings view
 * leaves the visual tree while bound to a SettingsViewModel.
 */
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Cartesian.Pages.Settings;

public partial class SettingsView : ReactiveUserControl<SettingsViewModel>
{
    public SettingsView()
    {
        InitializeComponent();
        
        this.DetachedFromVisualTree += (_, _) =>
        {
            // A null or differently typed DataContext skips saving entirely.
            if (DataContext is SettingsViewModel)
            {
                var settingsManager = SettingsManager.Instance;
                settingsManager.Save(Globals.UserSettings);
            }
        };
    }
}
