/*
 * Avalonia user control with no code-behind logic; its content comes from the paired AXAML.
 */
using Avalonia.Controls;
using DorleLix.Modules.Shared.Components.NavigationHeader.Converters;

namespace DorleLix.Modules.Shared.Components.Shell;

public partial class ContextBarView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup, so it must run before named controls are touched.
    /// </summary>
    public ContextBarView() => InitializeComponent();
}
