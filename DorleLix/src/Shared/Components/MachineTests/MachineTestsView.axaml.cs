/*
 * Code-behind for an Avalonia user control whose constructor only builds its XAML-defined layout.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.MachineTests;

public partial class MachineTestsView : UserControl
{
    public MachineTestsView()
    {
        InitializeComponent();
    }
}
