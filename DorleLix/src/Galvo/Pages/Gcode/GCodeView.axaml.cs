/*
 * Code-behind for the Galvo G-code page: toolbar clicks call the zoomable canvas directly, and key
 * presses go to a canvas interaction helper. The helper gets the view model's canvas editor
 * through a callback. When the data context changes, the view model's template-page command is
 * handed to the camera settings control, and attaching to the visual tree refreshes the
 * rotary-axis preview.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using DorleLix.Modules.Shared.Features.Gcode;
using System;
using System.Reactive.Disposables;
using Avalonia.Media;
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Pages.Settings;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Components.GCodeCanvas;
using System.Net.Http;
using System.Text.Json;

namespace DorleLix.Modules.Galvo.Pages.Gcode;

public partial class GCodeView : ReactiveUserControl<GCodeViewModel>
{
    private readonly GCodeCanvasInteraction _canvasInteraction;

    public GCodeView()
    {
        InitializeComponent();
        // The editor is passed as a delegate, not a value, because ViewModel may not be set yet;
        // each lookup then uses the current view model.
        _canvasInteraction = new GCodeCanvasInteraction(ZoomableCanvas, GetCanvasEditor);
    }

    private void GCodeView_AttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Does nothing if the view is attached before a view model is assigned.
        ViewModel?.RefreshRotaryAxisPreviewState();
    }

    private void ZoomIn_Click(object? sender, RoutedEventArgs e)
    {
        ZoomableCanvas.ZoomInStep();
    }

    private void ZoomOut_Click(object? sender, RoutedEventArgs e)
    {
        ZoomableCanvas.ZoomOutStep();
    }

    private void FitCanvas_Click(object? sender, RoutedEventArgs e)
    {
        ZoomableCanvas.FitCanvas();
    }

    private void ToggleGrid_Click(object? sender, RoutedEventArgs e)
    {
        ZoomableCanvas.ToggleGrid();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The control is found by name; if it is missing, no command is assigned.
        var cameraExecutionSettingsControl = this.FindControl<CameraExecutionSettings>("CameraExecutionSettingsControl");
        if (cameraExecutionSettingsControl == null)
        {
            return;
        }

        // This runs on every data-context change, so the command follows the current view model
        // and becomes null when there is none.
        cameraExecutionSettingsControl.OpenTemplateManagerCommand = ViewModel?.OpenObjectTemplatePageCommand;
    }

    private GCodeCanvasEditor? GetCanvasEditor()
    {
        // Returns null while no view model is set.
        return ViewModel?.CanvasEditor;
    }

    private void GCodeView_KeyDown(object? sender, KeyEventArgs e)
    {
        _canvasInteraction.HandleKeyDown(e);
    }
}
