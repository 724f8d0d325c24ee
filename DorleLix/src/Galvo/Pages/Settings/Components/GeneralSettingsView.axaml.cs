/*
 * Code-behind for an Avalonia user control that only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorleLix.Modules.Galvo.Pages.Settings.Components {
    public partial class GeneralSettingsView : UserControl {
        public GeneralSettingsView() {
            // Builds the XAML-declared controls; they are not available before this call.
            InitializeComponent();
        }
    }
}
