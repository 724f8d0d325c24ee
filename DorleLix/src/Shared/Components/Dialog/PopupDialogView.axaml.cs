/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace DorleLix.Modules.Shared.Components.Dialog;

public partial class PopupDialogView : UserControl
{
    public PopupDialogView()
    {
        // Builds the child controls from the paired markup.
        InitializeComponent();
    }
}
