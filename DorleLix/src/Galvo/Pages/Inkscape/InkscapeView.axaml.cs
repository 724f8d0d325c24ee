/*
 * Avalonia view for InkscapeViewModel, typed through ReactiveUI's generic user control.
 */
using Avalonia.ReactiveUI;


namespace DorleLix.Modules.Galvo.Pages.Inkscape;

public partial class InkscapeView : ReactiveUserControl<InkscapeViewModel>
{
    public InkscapeView()
    {
        // Loads the paired XAML layout into this control.
        this.InitializeComponent();
    }
}
