using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Galvo.Pages.Settings;

/// <summary>
/// View for application settings.
/// </summary>
public partial class SettingsView : ReactiveUserControl<SettingsViewModel>
{
    public SettingsView()
    {
        // Loads the paired XAML; named controls exist only after this call.
        InitializeComponent();

        // Persist the user settings whenever the view leaves the visual tree.
        DetachedFromVisualTree += (_, _) =>
        {
            // Save only while a SettingsViewModel is bound; a null or other DataContext skips it.
            if (DataContext is SettingsViewModel)
            {
                // Saves the global settings object, not view model state.
                SettingsManager.Instance.Save(Globals.UserSettings);
            }
        };
    }
}
