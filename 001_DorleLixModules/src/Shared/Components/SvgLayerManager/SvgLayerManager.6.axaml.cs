using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager
{
    public partial class SvgLayerManager : UserControl
    {
    }
}
