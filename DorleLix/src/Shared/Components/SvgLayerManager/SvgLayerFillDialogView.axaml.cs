/*
 * Avalonia user control whose constructor loads its XAML-defined layout via InitializeComponent.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

public partial class SvgLayerFillDialogView : UserControl
{
    public SvgLayerFillDialogView()
    {
        InitializeComponent();
    }
}
