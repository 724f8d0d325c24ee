using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView : ReactiveUserControl<PluginFormViewModel>
{
    public PluginFormView()
    {
        // Loads the markup; named controls stay null until this runs.
        InitializeComponent();
    }
}
