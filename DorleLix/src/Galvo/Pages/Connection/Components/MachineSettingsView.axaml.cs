/*
 * Avalonia user control whose constructor only builds the child controls declared in its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components
{
    public partial class MachineSettingsView : UserControl
    {

        public MachineSettingsView()
        {
            InitializeComponent();
        }
    }
}
