/*
 * Avalonia user control whose constructor loads its companion XAML layout.
 */
using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public partial class SobelFilterView : UserControl
{
    public SobelFilterView()
    {
        InitializeComponent();
    }
}
