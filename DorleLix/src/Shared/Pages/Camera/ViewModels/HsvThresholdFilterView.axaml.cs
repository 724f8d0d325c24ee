/*
 * Avalonia code-behind for a user control whose layout is built from its paired XAML markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public partial class HsvThresholdFilterView : UserControl
{
    public HsvThresholdFilterView() {
        InitializeComponent();
    }
}
