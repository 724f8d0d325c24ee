/*
 * Resolves its view model from the app's service container and tells it when the control enters or
 * leaves the visual tree.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Microsoft.Extensions.DependencyInjection;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

public partial class CameraFiltersView : ReactiveUserControl<CameraFiltersViewModel>
{
    #region Field Initialization

    public CameraFiltersView()
    {
        InitializeComponent();
        // GetRequiredService throws if CameraFiltersViewModel is not registered.
        DataContext = App.Services
            .GetRequiredService<CameraFiltersViewModel>();
    }

    #endregion

    #region Media screen

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Skipped if the DataContext is null or no longer a CameraFiltersViewModel.
        base.OnAttachedToVisualTree(e);
        (DataContext as CameraFiltersViewModel)?.EnterDetectionScreen();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        (DataContext as CameraFiltersViewModel)?.LeaveDetectionScreen();
    }

    #endregion
}
