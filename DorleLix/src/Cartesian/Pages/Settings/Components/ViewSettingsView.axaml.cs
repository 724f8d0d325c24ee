using Avalonia.Controls;
using Avalonia.Input;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Components;

public partial class ViewSettingsView : UserControl
{
    public ViewSettingsView()
    {
        // Compiled bindings in the markup expect a SettingsViewModel DataContext.
        InitializeComponent();
    }
}
