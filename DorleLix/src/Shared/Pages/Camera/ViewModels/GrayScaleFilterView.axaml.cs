/*
 * Code-behind for the grayscale filter control; its constructor loads the control's Avalonia
 * markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public partial class GrayScaleFilterView : UserControl
{
    public GrayScaleFilterView()
    {
        InitializeComponent();
    }
}
