/*
 * Avalonia user control whose constructor builds its layout from paired XAML markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.ConveyorExecutionSettings;

public partial class ConveyorExecutionSettings : UserControl
{
    public ConveyorExecutionSettings()
    {
        InitializeComponent();
    }
}
