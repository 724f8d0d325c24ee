/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Components;

public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView()
    {
        // Builds the content from markup; without it the view renders empty.
        InitializeComponent();
    }
}
