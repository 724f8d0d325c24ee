using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DorleLix.Modules.Shared.Pages.Plugins;

/// <summary>
/// Page of a script plugin (form, token, generation and preview). PluginsView shows it through
/// its data template for <see cref="ScriptPluginViewModel"/>.
/// </summary>
public partial class ScriptPluginView : UserControl
{
    public ScriptPluginView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
