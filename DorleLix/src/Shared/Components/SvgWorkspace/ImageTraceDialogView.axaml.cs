/*
 * Avalonia user control whose constructor builds its layout from the paired markup file.
 */
#pragma warning disable IDE1006 // Naming Styles
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class ImageTraceDialogView : UserControl
{
    public ImageTraceDialogView()
    {
        // Must run first so named controls from the markup exist before use.
        InitializeComponent();
    }
}
