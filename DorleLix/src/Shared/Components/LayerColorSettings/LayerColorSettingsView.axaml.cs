/*
 * Code-behind for the layer color settings view; the constructor only loads the markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.LayerColorSettings
{
    public partial class LayerColorSettingsView : UserControl
    {
        public LayerColorSettingsView()
        {
            // Builds the control tree from markup, so controls exist only after this call.
            InitializeComponent();
        }
    }
}
