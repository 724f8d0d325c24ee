/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Components;

public partial class GCodeGenerationSettingsView : UserControl
{
    public GCodeGenerationSettingsView()
    {
        InitializeComponent();
    }
}
