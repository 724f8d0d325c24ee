/*
 * Pointer handlers for the scan and check canvases clear the view model's selection when a press
 * and release land on the background at nearly the same point; a press on a mark records nothing.
 * The stored press points (_backgroundPress, _checkBackgroundPress) link each pressed handler to
 * its released handler. When a background bitmap arrives, fitting is posted to the UI dispatcher,
 * and the check stroke is refreshed around fits and zoom changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Components.ZoomableCanvas;
using System;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components
{
    public partial class FieldCalibrationView
    {
        private void OnCanvasBackgroundPressed(object? sender, PointerPressedEventArgs e)
        {
            // A null here makes the later release do nothing.
            _backgroundPress = IsOnMark(e.Source) ? null : e.GetPosition(ScanCanvas);
        }

        private void OnCanvasBackgroundReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_backgroundPress is not { } pressPoint) return;
            // Cleared first so each press is consumed by at most one release.
            _backgroundPress = null;

            var release = e.GetPosition(ScanCanvas);
            // A Manhattan distance under 3 counts as a click rather than a drag; moving 2 right
            // and 1 down sums to 3 and keeps the selection.
            if (Math.Abs(release.X - pressPoint.X) + Math.Abs(release.Y - pressPoint.Y) < 3)
            {
                (DataContext as FieldCalibrationViewModel)?.SelectMark(null);
            }
        }

        private void OnCheckCanvasWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (CheckCanvas.IsEffectivelyVisible)
                e.Handled = true;
        }

        private void OnScanCanvasZoomChanged(double _)
        {
            UpdateCheckStroke();
        }

        private void OnCheckCanvasBackgroundPressed(object? sender, PointerPressedEventArgs e)
        {
            _checkBackgroundPress = IsOnMark(e.Source) ? null : e.GetPosition(CheckCanvas);
        }

        private void OnCheckCanvasBackgroundReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_checkBackgroundPress is not { } pressPoint) return;
            _checkBackgroundPress = null;

            var release = e.GetPosition(CheckCanvas);
            if (Math.Abs(release.X - pressPoint.X) + Math.Abs(release.Y - pressPoint.Y) < 3)
            {
                (DataContext as FieldCalibrationViewModel)?.SelectCheckMark(null);
            }
        }

        private void OnBackgroundLoaded(Bitmap? bitmap)
        {
            // A null bitmap leaves the current fit unchanged.
            if (bitmap is null) return;

            // Background priority lets the fit run after higher-priority dispatcher work such as
            // layout.
            Dispatcher.UIThread.Post(() =>
            {
                ScanCanvas.FitCanvas();
            }, DispatcherPriority.Background);
        }

        private void OnCheckBackgroundLoaded((Bitmap? Bitmap, double Scale) pair)
        {
            // Runs even for a null bitmap, because it comes before the early return.
            UpdateCheckStroke();
            if (pair.Bitmap is null) return;

            Dispatcher.UIThread.Post(() =>
            {
                CheckCanvas.FitCanvas();
                // The stroke is refreshed again after the fit has changed the view.
                UpdateCheckStroke();
            }, DispatcherPriority.Background);
        }
    }
}
