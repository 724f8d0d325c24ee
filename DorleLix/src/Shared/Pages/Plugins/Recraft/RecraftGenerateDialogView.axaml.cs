/*
 * Avalonia user control with no logic beyond loading its paired AXAML layout.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Plugins.Recraft;

public partial class RecraftGenerateDialogView : UserControl
{
    public RecraftGenerateDialogView()
    {
        InitializeComponent();
    }
}
