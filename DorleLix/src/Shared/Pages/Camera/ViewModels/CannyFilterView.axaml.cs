/*
 * Code-behind that loads the control's markup when it is constructed.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;
public partial class CannyFilterView : UserControl
{
    public CannyFilterView()
    {
        InitializeComponent();
    }
}
