using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Connection.Components;

public partial class MachineScanView : UserControl
{
    public MachineScanView()
    {
        // Loads the XAML; its compiled bindings expect a ConnectionsViewModel DataContext.
        InitializeComponent();
    }
}
