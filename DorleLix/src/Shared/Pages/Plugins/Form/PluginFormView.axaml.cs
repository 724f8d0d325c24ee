/*
 * Avalonia reactive view for PluginFormViewModel whose constructor only loads its XAML markup.
 */
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

public partial class PluginFormView : ReactiveUserControl<PluginFormViewModel>
{
    public PluginFormView()
    {
        InitializeComponent();
    }
}
