using Avalonia.Controls;
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Materials;

public partial class MaterialsView : ReactiveUserControl<MaterialsViewModel>
{
    public MaterialsView()
    {
        // Loads the AXAML row layout; run it before touching any named control.
        InitializeComponent();
    }
}
