/*
 * Loads its XAML, then takes its view model from the application's service container as
 * DataContext, so no caller supplies one.
 */
using Avalonia.ReactiveUI;
using Microsoft.Extensions.DependencyInjection;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

public partial class CameraLensCalibrationView : ReactiveUserControl<CameraLensCalibrationViewModel>
{
    public CameraLensCalibrationView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<CameraLensCalibrationViewModel>();
    }
}
