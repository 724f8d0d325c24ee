/*
 * Avalonia user control whose constructor only loads the layout defined in its paired markup.
 */
using Avalonia.Controls;

using Avalonia.Media.Imaging;
using GalvoGarritixDLL;
using Avalonia.Threading;

namespace DorleLix.Modules.Cartesian.Pages.Connection.Components
{
    public partial class MachineSettingsView : UserControl
    {
        public MachineSettingsView()
        {
            // Builds the control tree from the paired .axaml markup; named controls stay unset
            // before this call.
            InitializeComponent();
        }
    }
}
