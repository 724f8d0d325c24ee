using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

public partial class MachineBluetoothSettingsView : UserControl
{
    /// <summary>
    /// Holds no logic; every control binds to a MachineSettingsViewModel data context.
    /// </summary>
    public MachineBluetoothSettingsView()
    {
        InitializeComponent();
    }
}
