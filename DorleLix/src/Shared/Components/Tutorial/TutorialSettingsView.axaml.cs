/*
 * Code-behind for the tutorial settings view, which only loads its markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.Tutorial;

public partial class TutorialSettingsView : UserControl
{
    public TutorialSettingsView()
    {
        InitializeComponent();
    }
}
