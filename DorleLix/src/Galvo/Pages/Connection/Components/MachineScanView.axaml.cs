namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

using Avalonia.Controls;

using DorleLix.Modules.Shared.Services.Machine.Discovery;

public partial class MachineScanView : UserControl
{
    /// <summary>
    /// Loads the markup only; the ConnectionsViewModel DataContext must be set from outside.
    /// </summary>
    public MachineScanView() => InitializeComponent();
}
