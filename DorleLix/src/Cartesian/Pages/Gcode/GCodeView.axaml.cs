/*
 * Code-behind for a G-code page view that forwards toolbar clicks to the zoomable canvas, hands
 * key presses to a shared canvas interaction helper, and links the camera settings control to the
 * view model's template command whenever the data context changes.
 */
using Avalonia.ReactiveUI;
using Avalonia.Controls;
using DorleLix.Modules.Shared.Components.ZoomableCanvas;
using DorleLix.Modules.Shared.Features.Gcode;
using System;
using DorleLix.Modules.Shared.Components.GCodeCanvas;

namespace DorleLix.Modules.Cartesian.Pages.Gcode;

public partial class GCodeView : ReactiveUserControl<GCodeViewModel>
{
    private readonly GCodeCanvasInteraction _canvasInteraction;

    public GCodeView()
    {
        InitializeComponent();
        // The editor is passed as a lambda, so the helper reads the current view model's editor
        // each time it uses it, even if the view model is set or replaced after construction.
        _canvasInteraction = new GCodeCanvasInteraction(ZoomableCanvas, () => CanvasEditor);
    }

    private void ZoomIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ZoomableCanvas.ZoomInStep();
    private void ZoomOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ZoomableCanvas.ZoomOutStep();
    private void FitCanvas_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ZoomableCanvas.FitCanvas();
    private void ToggleGrid_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ZoomableCanvas.ToggleGrid();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Wire camera control template manager to the command defined on this ViewModel
        var cameraControl = this.FindControl<DorleLix.Modules.Shared.Components.CameraExecutionSettings.CameraExecutionSettings>("CameraExecutionSettingsControl");
        if (cameraControl is null) return;
        // A null view model clears the command instead of keeping the previous one.
        cameraControl.OpenTemplateManagerCommand = ViewModel?.OpenObjectTemplatePageCommand;
    }

    private GCodeCanvasEditor? CanvasEditor => ViewModel?.CanvasEditor;

    // key events forwarded to shared interaction handler

    private void LayerLine_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e) => _canvasInteraction.HandleKeyDown(e);
}
