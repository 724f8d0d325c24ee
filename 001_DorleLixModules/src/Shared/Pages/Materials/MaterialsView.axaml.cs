using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Materials;

public partial class MaterialsView : ReactiveUserControl<MaterialsViewModel>
{
    public MaterialsView()
    {
        // Loads the paired XAML layout; named controls exist only after this call.
        InitializeComponent();
    }
}
