/*
 * Code-behind for the Avalonia control that shows Gaussian blur settings; its constructor loads
 * the control's markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public partial class GaussianBlurFilterView : UserControl
{
    public GaussianBlurFilterView()
    {
        InitializeComponent();
    }
}
