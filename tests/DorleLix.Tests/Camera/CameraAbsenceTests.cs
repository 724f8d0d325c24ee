/*
 * Checks that, without the camera's Python module, the camera service starts with no cameras and
 * that a view model built on it reports the gap instead of throwing. It also covers two view-model
 * rules that need no camera: the Sobel orders, and the mirror setting of a selected contour
 * template.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CameraDLL.Models.Filters;
using DorleLix.Modules.Shared.Components.ObjectTemplateManager;
using DorleLix.Modules.Shared.Pages.Camera.Components;
using DorleLix.Modules.Shared.Pages.Camera.ViewModels;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.Conveyor;
using Xunit;

namespace DorleLix.Tests.Camera;

/// <summary>
/// Here the camera's Python module is absent: the service and the screens built on it must say so
/// rather than throw.
/// </summary>
public class CameraAbsenceTests
{
    [Fact]
    public async Task Service_starts_without_the_python_module_and_lists_no_camera()
    {
        var service = new CameraService();
        // The service loads asynchronously, so its state is only checked after InitializationTask
        // completes.
        await service.InitializationTask;

        Assert.Empty(service.Cameras);
        Assert.False(service.HasAvailableCamera);
        Assert.False(service.IsCameraSelected);
        // Loading the cameras again is expected to fail with some exception, not to return an
        // empty list.
        await Assert.ThrowsAnyAsync<Exception>(service.LoadCamerasAsync);
    }

    [Fact]
    public async Task Lens_capture_reports_the_missing_camera()
    {
        var vm = new CameraLensCalibrationViewModel(new CameraService());

        await vm.CaptureCommand.Execute();

        Assert.True(vm.IsCaptureRejected);
        Assert.Contains("câmera", vm.CaptureStatus);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public void Sobel_orders_are_never_both_zero()
    {
        var vm = new SobelFilterViewModel(new SobelFilter()) { Dx = 1, Dy = 0 };

        // With Dy already 0, setting Dx to 0 would make both orders zero, so the view model is
        // expected to raise Dy to 1.
        vm.Dx = 0;

        Assert.Equal(1, vm.Dy);
    }

    [AvaloniaFact]
    public void Selecting_a_contour_template_keeps_its_stored_mirror_setting()
    {
        var camera = new CameraService();
        var manager = new ObjectTemplateManagerViewModel(camera, camera);
        manager.SelectedTemplate = new ObjectTemplate
        {
            Name = "Peça", ShapeTemplate = new ObjectShapeTemplate { ScoreThreshold = 0.6, AllowMirrored = true }
        };
        // RunJobs runs the work that the selection queued on the headless UI thread, so the mirror
        // setting is read only after it has been applied.
        Dispatcher.UIThread.RunJobs();
        Assert.True(manager.AllowMirroredShape);
    }
}
