/*
 * Code-behind of the replicate dialog; it only loads its XAML markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class ReplicateDialogView : UserControl
{
    public ReplicateDialogView()
    {
        InitializeComponent();
    }
}
