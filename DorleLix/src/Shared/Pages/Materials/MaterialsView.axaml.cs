using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Materials;

public partial class MaterialsView : ReactiveUserControl<MaterialsViewModel>
{
    public MaterialsView()
    {
        // Register the converters before loading, since the XAML resolves these resource keys
        // while it loads.
        AddResources();
        // Loads the paired XAML layout; named controls exist only after this call.
        // Loads the AXAML row layout; run it before touching any named control.
        InitializeComponent();
    }
}
