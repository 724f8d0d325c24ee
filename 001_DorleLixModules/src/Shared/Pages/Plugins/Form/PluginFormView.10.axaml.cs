using Avalonia.ReactiveUI;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView : ReactiveUserControl<PluginFormViewModel>
{
	public PluginFormView()
	{
		// Loads the AXAML markup; its controls and bindings exist only after this.
		InitializeComponent();
	}
}
