/*
 * Avalonia user control whose code-behind only loads its markup layout.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Gcode.Components;

public partial class GCodeSelectorView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the paired AXAML file.
    /// </summary>
    public GCodeSelectorView() => InitializeComponent();
}
