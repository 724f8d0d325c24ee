/*
 * Code-behind for the camera settings panel. It takes the shared view model from the service
 * container and loads the saved flip values into the two check boxes. It then forwards camera
 * picks, refresh clicks and flip changes to the view model's camera service.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Services.Camera;
using Microsoft.Extensions.DependencyInjection;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

public partial class CameraSettingsView : ReactiveUserControl<CameraSettingsViewModel>
{
    public CameraSettingsView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<CameraSettingsViewModel>();
        // Not awaited, so the constructor returns before the saved flip arrives, and the boxes
        // keep their XAML state until then.
        _ = LoadFlipAsync();
    }

    // The boxes show the saved flip before their handler is wired, so loading them saves nothing.
    private async Task LoadFlipAsync()
    {
        if (DataContext is not CameraSettingsViewModel vm) return;
        var (flipX, flipY) = await vm.CameraService.GetFlipSettingsAsync();
        FlipXCheckBox.IsChecked = flipX;
        FlipYCheckBox.IsChecked = flipY;
        FlipXCheckBox.IsCheckedChanged += Flip_Changed;
        FlipYCheckBox.IsCheckedChanged += Flip_Changed;
    }

    private void CameraList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only a CameraInfo selection is forwarded, so clearing the list (null) selects nothing.
        if (DataContext is CameraSettingsViewModel vm && CameraList.SelectedItem is CameraInfo camera)
            vm.CameraService.SelectCamera(camera);
    }

    private void RefreshCameras_Click(object? sender, RoutedEventArgs e) =>
        (DataContext as CameraSettingsViewModel)?.CameraService.LoadCameras();

    /// <summary>
    /// Both boxes are read each time, so a change in either sends the full pair, and a null
    /// (indeterminate) box counts as false.
    /// </summary>
    private void Flip_Changed(object? sender, RoutedEventArgs e) =>
        (DataContext as CameraSettingsViewModel)?.CameraService.UpdateFlipSettings(
            FlipXCheckBox.IsChecked == true, FlipYCheckBox.IsChecked == true);
}
