using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.Shell;

/// <summary>
/// Shows the shell's ImportStatus (opening or importing a file) over the page while it is set.
/// </summary>
public partial class ShellBusyBanner : UserControl
{
    public ShellBusyBanner() => InitializeComponent();
}
