using Avalonia.Controls;

namespace DorleLix.Modules.Galvo.Pages.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Loads the paired XAML; named controls exist only after this call.
        InitializeComponent();
    }
}
