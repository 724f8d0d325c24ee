/*
 * Avalonia reactive view typed to SvgViewModel, whose constructor loads its XAML layout.
 */
namespace DorleLix.Modules.Galvo.Pages.Svg;

using Avalonia.ReactiveUI;                                   // Para ReactiveUserControl
public partial class SvgView : ReactiveUserControl<SvgViewModel>
{
    public SvgView()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
