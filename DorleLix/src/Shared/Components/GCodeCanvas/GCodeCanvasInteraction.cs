/*
 * Turns pointer and key input on a zoomable canvas into calls on an editor that is fetched through
 * a delegate at every event, so a null editor makes each handler do nothing. A left press without
 * Alt records its screen position and asks the editor to begin. If the editor accepts, the canvas
 * captures the pointer and the enclosing ZoomBorder takes focus. Moves pass the position and the
 * Ctrl state to the editor. Releases compare screen distance against the press to tell a click
 * from a drag, and losing capture cancels the edit.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Components.ZoomableCanvas;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using Avalonia.Controls.PanAndZoom;

namespace DorleLix.Modules.Shared.Components.GCodeCanvas;

/// <summary>
/// The canvas's pointer handling, factored out of the view's code-behind.
/// </summary>
public sealed class GCodeCanvasInteraction
{
    private readonly ZoomableCanvas.ZoomableCanvas _zoomable;
    private readonly Avalonia.Controls.Canvas _canvas;
    /// <summary>
    /// Called at each event rather than cached, so the editor may change or be absent between
    /// events; when it returns null, the handlers return early.
    /// </summary>
    private readonly Func<GCodeCanvasEditor?> _editor;
    /// <summary>
    /// Measured against _zoomable rather than the inner canvas, so the release threshold is in
    /// on-screen pixels whatever the current zoom.
    /// </summary>
    private Point _pressOnScreen;

    public GCodeCanvasInteraction(ZoomableCanvas.ZoomableCanvas zoomable, Func<GCodeCanvasEditor?> editor)
    {
        _zoomable = zoomable;
        _editor = editor;
        _canvas = zoomable.InnerCanvas
                  ?? throw new InvalidOperationException("O ZoomableCanvas ainda não montou o InnerCanvas.");

        // Tunnel, not bubble: the press is seen here before anything below the canvas can claim it.
        _canvas.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
        // The final true subscribes to already-handled events too, so moves, releases and capture
        // loss still reach the editor after another element has marked them handled.
        _canvas.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved, RoutingStrategies.Bubble, true);
        _canvas.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Bubble, true);
        _canvas.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost, RoutingStrategies.Bubble, true);
    }

    /// <summary>Routed from the view, which owns the window-level key handler.</summary>
    public void HandleKeyDown(KeyEventArgs e)
    {
        if (e.Source is TextBox) return; // the field box owns arrows and Escape while typing
        if (e.Key == Key.Escape)
        {
            // Escape is marked handled only when the editor reports that it consumed it; otherwise
            // it keeps routing.
            if (_editor()?.HandleEscape() == true) e.Handled = true;
            return;
        }

        if (Features.Svg.SvgWorkspace.KeyboardNudge.DeltaFor(e.Key, e.KeyModifiers) is { } delta
            && _editor()?.Nudge(delta) == true)
            e.Handled = true;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var editor = _editor();
        if (editor == null) return;
        var point = e.GetCurrentPoint(_canvas);
        if (!point.Properties.IsLeftButtonPressed) return; // only the left button selects
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) return; // alt-click is not a selection

        _pressOnScreen = e.GetPosition(_zoomable);
        // When the editor declines the press, it is left unhandled and uncaptured for other
        // handlers.
        if (!editor.PointerDown(point.Position, _zoomable.CurrentZoom)) return;

        e.Pointer.Capture(_canvas);
        e.Handled = true;
        _canvas.FindAncestorOfType<ZoomBorder>()?.Focus(); // arrow-key nudging needs key focus
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        var editor = _editor();
        if (editor == null) return;
        var point = e.GetPosition(_canvas);
        editor.PointerMove(point, e.KeyModifiers.HasFlag(KeyModifiers.Control));
        // During a drag the cursor set before the drag is left unchanged.
        if (!editor.IsDragging)
            _canvas.Cursor = CursorFor(editor.HitTestHandle(point, _zoomable.CurrentZoom), editor.HandleMode);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var editor = _editor();
        if (editor == null || e.InitialPressMouseButton != MouseButton.Left) return;
        // Press at (100,100) and release at (102,102) gives a length of about 2.83, which is not
        // over 3, so the editor receives a click.
        var moved = ((Vector)(e.GetPosition(_zoomable) - _pressOnScreen)).Length > 3;
        editor.PointerUp(e.GetPosition(_canvas), moved);
        // Capture is released only when this canvas holds it.
        if (e.Pointer.Captured == _canvas) e.Pointer.Capture(null);
    }

    /// <summary>
    /// Capture can end without a release arriving, so the editor is told to cancel instead of
    /// finishing the gesture.
    /// </summary>
    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        => _editor()?.Cancel();

    /// <summary>
    /// A null handle gives a null cursor, and Rotate mode uses SizeAll for every handle. Otherwise
    /// each corner gets its own cursor, and any value not listed falls to BottomRightCorner.
    /// </summary>
    private static Cursor? CursorFor(SvgWorkspace.HandlePosition? handle, SvgWorkspace.SelectionHandleMode mode)
    {
        if (handle is null) return null;
        if (mode == SvgWorkspace.SelectionHandleMode.Rotate) return new Cursor(StandardCursorType.SizeAll);
        return new Cursor(handle switch
        {
            SvgWorkspace.HandlePosition.TopLeft => StandardCursorType.TopLeftCorner,
            SvgWorkspace.HandlePosition.TopRight => StandardCursorType.TopRightCorner,
            SvgWorkspace.HandlePosition.BottomLeft => StandardCursorType.BottomLeftCorner,
            _ => StandardCursorType.BottomRightCorner
        });
    }
}
