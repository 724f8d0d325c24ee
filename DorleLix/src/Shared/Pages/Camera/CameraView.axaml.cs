/*
 * Avalonia view for CameraViewModel; InitializeComponent loads its XAML markup.
 */
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Camera;

public partial class CameraView : ReactiveUserControl<CameraViewModel>
{
    public CameraView()
    {
        InitializeComponent();
    }
}
