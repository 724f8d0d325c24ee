/*
 * Avalonia user control whose code only loads its markup layout.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class DistributeDialogView : UserControl
{
    public DistributeDialogView()
    {
        // Builds the controls from the paired markup; without this call, the view stays empty.
        InitializeComponent();
    }
}
