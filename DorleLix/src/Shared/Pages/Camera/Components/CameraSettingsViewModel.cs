using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.ViewModels;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

/// <summary>
/// View model of the camera settings tab. One instance is shared by every window, over the same
/// camera service as the calibration, lens and detection tabs.
/// </summary>
public class CameraSettingsViewModel : ViewModelBase
{
    public ICameraService CameraService { get; }

    public CameraSettingsViewModel(ICameraService cameraService)
    {
        CameraService = cameraService;
    }
}
