/*
 * Code-behind for an Avalonia user control whose layout lives in markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Galvo.Pages.Settings.Components;

public partial class ViewSettingsView : UserControl
{
    public ViewSettingsView()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
