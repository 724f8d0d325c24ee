/*
 * Avalonia ReactiveUI view whose ViewModel property is typed as SvgViewModel.
 */
namespace DorleLix.Modules.Cartesian.Pages.Svg;

using Avalonia.ReactiveUI;

public partial class SvgView : ReactiveUserControl<Modules.Cartesian.Pages.Svg.SvgViewModel>
{
    public SvgView()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }

}
