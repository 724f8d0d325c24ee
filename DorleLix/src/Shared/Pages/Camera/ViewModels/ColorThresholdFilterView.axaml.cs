/*
 * Avalonia user control whose layout and child controls come from its paired XAML markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public partial class ColorThresholdFilterView : UserControl
{
    public ColorThresholdFilterView()
    {
        // Builds the XAML-defined content; named child controls are unavailable before this runs.
        InitializeComponent();
    }
}
