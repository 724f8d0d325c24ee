using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Components;

public partial class WorkAreaSettingsView : UserControl
{
    public WorkAreaSettingsView()
    {
        // Loads the AXAML, whose compiled bindings expect a SettingsViewModel
        // DataContext.
        InitializeComponent();
    }
}
