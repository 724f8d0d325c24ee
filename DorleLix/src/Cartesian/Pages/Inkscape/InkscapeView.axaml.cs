/*
 * Avalonia code-behind tying its XAML layout to InkscapeViewModel.
 */
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Cartesian.Pages.Inkscape;

public partial class InkscapeView : ReactiveUserControl<InkscapeViewModel>
{
    /// <summary>
    /// Loads the paired XAML markup into this control.
    /// </summary>
    public InkscapeView() => InitializeComponent();
}
