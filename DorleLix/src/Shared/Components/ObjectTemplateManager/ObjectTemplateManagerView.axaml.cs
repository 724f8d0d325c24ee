/*
 * Code-behind for a view where the user paints or erases strokes over a displayed detection image
 * and picks detected objects from rows. A pointer press starts a stroke. Each move extends an
 * on-screen Polyline trail and collects the point converted to bitmap pixel coordinates. Release
 * removes the trail and hands the collected points to the view model's ApplyCaptureStroke.
 * _strokePoints and _isStroking carry the stroke across the three pointer handlers, so a release
 * only acts after a press. A circular cursor follows the pointer, sized from the brush radius
 * scaled to display size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DorleLix.Modules.Shared.Components.ObjectTemplateManager;

public partial class ObjectTemplateManagerView : UserControl
{
    private static readonly IBrush PaintBrush = new SolidColorBrush(Color.Parse("#7000C8FF"));
    private static readonly IBrush EraseBrush = new SolidColorBrush(Color.Parse("#70E53935"));

    /// <summary>
    /// Holds the current stroke in bitmap pixel coordinates. Points that fall outside the image are
    /// dropped, not clamped.
    /// </summary>
    private readonly List<Point> _strokePoints = new();
    private bool _isStroking;
    /// <summary>
    /// Stays null when no trail is drawn, for example when the view model is not in brush capture
    /// mode.
    /// </summary>
    private Polyline? _strokeTrail;

    private ObjectTemplateManagerViewModel? ViewModel => DataContext as ObjectTemplateManagerViewModel;

    /// <summary>
    /// Uses the same Uniform-fit ratio as ToBitmapPoint to turn bitmap-pixel sizes into on-screen
    /// sizes. A 2000×1000 bitmap in 500×400 bounds gives min(0.25, 0.4) = 0.25, so a 10 px radius
    /// draws as a 5-unit-wide line.
    /// </summary>
    private double DisplayScale()
    {
        if (DetectionImage.Source is not Bitmap bitmap) return 1.0;

        var displayed = DetectionImage.Bounds;
        if (bitmap.PixelSize.Width <= 0 || bitmap.PixelSize.Height <= 0) return 1.0;

        return Math.Min(displayed.Width / bitmap.PixelSize.Width,
                        displayed.Height / bitmap.PixelSize.Height);
    }

    private void BeginTrail(Point controlPosition)
    {
        if (ViewModel is not { IsBrushCapture: true } vm) return;

        _strokeTrail = new Polyline
        {
            Stroke = vm.IsErasing ? EraseBrush : PaintBrush,
            StrokeThickness = vm.BrushRadiusPx * 2 * DisplayScale(),
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Points = new List<Point> { controlPosition }
        };
        CaptureOverlay.Children.Add(_strokeTrail);
    }

    private void ExtendTrail(Point controlPosition)
    {
        if (_strokeTrail is null) return;

        // Builds a new list with the old points plus the new one and assigns it, so the Points
        // property itself changes instead of being mutated in place.
        _strokeTrail.Points = new List<Point>(_strokeTrail.Points) { controlPosition };
    }

    private void EndTrail()
    {
        if (_strokeTrail is null) return;

        CaptureOverlay.Children.Remove(_strokeTrail);
        _strokeTrail = null;
    }

    /// <summary>
    /// Converts a pointer position (relative to the image control) into original-image
    /// pixel coordinates, accounting for the Uniform stretch behaviour of the Image control.
    /// </summary>
    private Point? ToBitmapPoint(Point pointerPosition)
    {
        if (DetectionImage.Source is not Bitmap bitmap) return null;

        var displayed = DetectionImage.Bounds;
        double bitmapWidth = bitmap.PixelSize.Width;
        double bitmapHeight = bitmap.PixelSize.Height;

        if (displayed.Width <= 0 || displayed.Height <= 0 || bitmapWidth <= 0 || bitmapHeight <= 0)
        {
            return null;
        }

        // Uniform stretch: the image is scaled by the smaller axis ratio.
        double scale = Math.Min(displayed.Width / bitmapWidth, displayed.Height / bitmapHeight);
        if (scale <= 0) return null;

        double displayedWidth = bitmapWidth * scale;
        double displayedHeight = bitmapHeight * scale;
        double offsetX = (displayed.Width - displayedWidth) / 2.0;
        double offsetY = (displayed.Height - displayedHeight) / 2.0;

        // With a 2000×1000 bitmap in 500×400 bounds, scale is 0.25, the image fills 500×250 and
        // offsetY is 75. A pointer at (100, 200) maps to pixel (400, 500).
        double pixelX = (pointerPosition.X - offsetX) / scale;
        double pixelY = (pointerPosition.Y - offsetY) / scale;

        // Clicks in the letterbox bands or past the image return null. The right and bottom edges
        // are exclusive.
        if (pixelX < 0 || pixelY < 0 || pixelX >= bitmapWidth || pixelY >= bitmapHeight)
        {
            return null;
        }

        return new Point(pixelX, pixelY);
    }

    private void CaptureSurface_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is null) return;

        // _isStroking is set even outside brush capture mode, so the matching release still
        // forwards any collected points.
        _strokePoints.Clear();
        _isStroking = true;

        var controlPosition = e.GetPosition(DetectionImage);
        BeginTrail(controlPosition);

        // A press outside the image still starts the trail but adds no start point.
        if (ToBitmapPoint(controlPosition) is { } start)
        {
            _strokePoints.Add(start);
        }

        e.Handled = true;
    }

    private void CaptureSurface_PointerMoved(object? sender, PointerEventArgs e)
    {
        var controlPosition = e.GetPosition(DetectionImage);
        UpdateBrushCursor(controlPosition);

        // The cursor is updated on every move, but points are only collected between press and
        // release.
        if (!_isStroking) return;

        ExtendTrail(controlPosition);

        if (ToBitmapPoint(controlPosition) is { } point)
        {
            _strokePoints.Add(point);
        }
    }

    private void CaptureSurface_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isStroking || ViewModel is null) return;
        _isStroking = false;

        if (ToBitmapPoint(e.GetPosition(DetectionImage)) is { } end)
        {
            _strokePoints.Add(end);
        }

        EndTrail();
        // A stroke lying wholly outside the image produces no call to the view model.
        if (_strokePoints.Count > 0)
        {
            ViewModel.ApplyCaptureStroke(_strokePoints);
        }

        // The same list instance is reused for the next stroke.
        _strokePoints.Clear();
        e.Handled = true;
    }

    private void CaptureSurface_PointerExited(object? sender, PointerEventArgs e)
    {
        BrushCursor.IsVisible = false;
    }

    private void UpdateBrushCursor(Point controlPosition)
    {
        if (ViewModel is not { IsBrushCapture: true } vm)
        {
            BrushCursor.IsVisible = false;
            return;
        }

        double diameter = vm.BrushRadiusPx * 2 * DisplayScale();
        BrushCursor.Width = diameter;
        BrushCursor.Height = diameter;
        BrushCursor.Stroke = vm.IsErasing ? EraseBrush : PaintBrush;
        // Offsets by half the diameter so the circle is centred on the pointer.
        Canvas.SetLeft(BrushCursor, controlPosition.X - diameter / 2.0);
        Canvas.SetTop(BrushCursor, controlPosition.Y - diameter / 2.0);
        BrushCursor.IsVisible = true;
    }

    private void ObjectRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ObjectTemplateManagerViewModel vm) return;
        // Only acts when the pressed row's DataContext is a DetectedObjectSummary item.
        if (sender is not Control { DataContext: ObjectTemplateManagerViewModel.DetectedObjectSummary detected }) return;

        vm.PickDetectedObject(detected);
        e.Handled = true;
    }
}
