/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Components
{
    public partial class LayerDefaultsSettingsView : UserControl
    {
        public LayerDefaultsSettingsView()
        {
            // Without this call the markup is never loaded and the control stays empty.
            InitializeComponent(true);
        }
    }
}
