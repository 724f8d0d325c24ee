/*
 * Avalonia user control whose layout lives in its XAML markup; the code only loads it.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace DorleLix.Modules.Galvo.Pages.Settings.Components;

public partial class MachineConnectionSettingsView : UserControl
{
    public MachineConnectionSettingsView()
    {
        // Loads the XAML layout, so named controls exist only after this call.
        InitializeComponent();
    }
}
