/*
 * Backs an Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Galvo.Pages.Settings.Components;

public partial class LayerDefaultsSettingsView : UserControl
{
    public LayerDefaultsSettingsView()
    {
        InitializeComponent();
    }
}
