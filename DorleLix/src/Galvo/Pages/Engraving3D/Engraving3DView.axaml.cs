using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Galvo.Pages.Engraving3D;

/// <summary>
/// The 3D engraving page: opens the layered .zip, shows its progress and drives the run.
/// </summary>
public partial class Engraving3DView : ReactiveUserControl<Engraving3DViewModel>
{
    public Engraving3DView()
    {
        InitializeComponent();
    }
}
