using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DorleLix.Modules.Shared.Components.ZoomableCanvas;
using ReactiveUI;
using System;
using System.Reactive;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

public partial class FieldCalibrationView : UserControl
{
    private ScanMarkItem? _dragging;
    private Point _dragStart;
    private bool _moved;
    private bool _wasSelected;
    private Point? _backgroundPress;
    private ScanMarkItem? _checkDragging;
    private Point _checkDragStart;
    private bool _checkMoved;
    private bool _checkWasSelected;
    private Point? _checkBackgroundPress;
    private const double CheckStrokeScreenPx = 1.5;

    public FieldCalibrationView()
    {
        InitializeComponent();
        CheckLayer.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ScanMarkItem>((_, _) => BuildCheckMark());

        // =====================================================================
        //  Scan editor - wheel events that reach the canvas are marked handled
        //  while it is visible, so they do not bubble further up.
        // =====================================================================
        ScanCanvas.AddHandler(
            PointerWheelChangedEvent,
            (_, e) =>
            {
                if (ScanCanvas.IsEffectivelyVisible) e.Handled = true;
            },
            Avalonia.Interactivity.RoutingStrategies.Bubble);

        // =====================================================================
        //  Clicks on empty canvas clear the selection.  Remember the press on the
        //  background; a still click on release deselects (mark clicks are
        //  excluded, so a drag / an exclude tap / picking another mark is safe).
        // =====================================================================
        ScanCanvas.AddHandler(
            PointerPressedEvent,
            (_, e) => _backgroundPress = IsOnMark(e.Source) ? null : e.GetPosition(ScanCanvas),
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);

        // Both this handler and the press handler need handledEventsToo. The mark handlers mark
        // their events handled, and a press on a mark must still arrive to reset the remembered
        // background press to null.
        ScanCanvas.AddHandler(
            PointerReleasedEvent,
            (_, e) =>
            {
                // The press is null after a press on a mark, so the release ending a drag or a tap
                // never deselects. It is cleared each time, so one press gives at most one
                // deselect.
                if (_backgroundPress is not { } press) return;
                _backgroundPress = null;
                var p = e.GetPosition(ScanCanvas);
                // The sum of the axis offsets is in canvas coordinates. Under 3 counts as a still
                // click, so panning over the background does not clear the selection.
                if (Math.Abs(p.X - press.X) + Math.Abs(p.Y - press.Y) < 3)
                    (DataContext as FieldCalibrationViewModel)?.SelectMark(null);
            },
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);

        // =====================================================================
        //  Check photo area - same interactions as the template side, using
        //  photo pixels as the measurement unit.
        // =====================================================================
        CheckCanvas.AddHandler(
            PointerWheelChangedEvent,
            (_, e) =>
            {
                if (CheckCanvas.IsEffectivelyVisible) e.Handled = true;
            },
            Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Keep the overlay stroke thin on the SCREEN at any zoom.
        CheckCanvas.GetObservable(ZoomableCanvas.CurrentZoomProperty)
                   .Subscribe(_ => UpdateCheckStroke());

        CheckCanvas.AddHandler(
            PointerPressedEvent,
            (_, e) => _checkBackgroundPress = IsOnMark(e.Source) ? null : (Point?)e.GetPosition(CheckCanvas),
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);

        CheckCanvas.AddHandler(
            PointerReleasedEvent,
            (_, e) =>
            {
                if (_checkBackgroundPress is not { } press) return;
                _checkBackgroundPress = null;
                var p = e.GetPosition(CheckCanvas);
                if (Math.Abs(p.X - press.X) + Math.Abs(p.Y - press.Y) < 3)
                    (DataContext as FieldCalibrationViewModel)?.SelectCheckMark(null);
            },
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    /// <summary>
    /// Thickness is set in photo pixels so that it renders as CheckStrokeScreenPx on screen. At
    /// zoom 3 and 0.5 mm/px one photo pixel spans 1.5 screen pixels, giving a thickness of 1.0.
    /// With no view model the scale falls back to 1.0.
    /// </summary>
    private void UpdateCheckStroke()
    {
        var mm = (DataContext as FieldCalibrationViewModel)?.CheckMmPerPx ?? 1.0;
        var screenPerPhotoPx = Math.Max(1e-6, CheckCanvas.CurrentZoom * mm);
        CheckOverlay.StrokeThickness = CheckStrokeScreenPx / screenPerPhotoPx;
    }

    /// <summary>
    /// Any control whose DataContext is a ScanMarkItem counts, including elements inside a mark's
    /// template that inherit that context.
    /// </summary>
    private static bool IsOnMark(object? source) => source is Control c && c.DataContext is ScanMarkItem;

    private IDisposable? _scanSubscription;
    private IDisposable? _checkSubscription;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Drop the subscriptions to the previous view model so it no longer fits or restyles this
        // view.
        _scanSubscription?.Dispose();
        _scanSubscription = null;
        _checkSubscription?.Dispose();
        _checkSubscription = null;

        if (DataContext is FieldCalibrationViewModel vm)
        {
            // Fit once the loaded photo has been measured and laid out.
            _scanSubscription = vm.WhenAnyValue(x => x.ScanBitmap)
                .Subscribe(bitmap =>
                {
                    if (bitmap is null) return;
                    // The fit is posted at Background priority so it runs after pending layout
                    // work for the new bitmap.
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        () => ScanCanvas.FitCanvas(),
                        Avalonia.Threading.DispatcherPriority.Background);
                });

            // The overlay is drawn in photo pixels, so its thickness depends on
            // both the loaded bitmap and the measured photo scale. Refit the photo
            // and re-derive the screen-space stroke when either changes.
            _checkSubscription = vm.WhenAnyValue(x => x.CheckBitmap, x => x.CheckMmPerPx)
                .Subscribe(pair =>
                {
                    // This runs before the null check so a cleared bitmap or a new scale still
                    // updates the stroke. It runs again after the fit because fitting changes the
                    // zoom.
                    UpdateCheckStroke();
                    if (pair.Item1 is null) return;

                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        CheckCanvas.FitCanvas();
                        UpdateCheckStroke();
                    }, Avalonia.Threading.DispatcherPriority.Background);
                });
        }
    }

    private void ZoomIn_Click(object? sender, RoutedEventArgs e) => ScanCanvas.ZoomInStep();

    private void ZoomOut_Click(object? sender, RoutedEventArgs e) => ScanCanvas.ZoomOutStep();

    private void FitScan_Click(object? sender, RoutedEventArgs e) => ScanCanvas.FitCanvas();

    private void CheckZoomIn_Click(object? sender, RoutedEventArgs e) => CheckCanvas.ZoomInStep();

    private void CheckZoomOut_Click(object? sender, RoutedEventArgs e) => CheckCanvas.ZoomOutStep();

    private void FitCheck_Click(object? sender, RoutedEventArgs e) => CheckCanvas.FitCanvas();

    // =========================================================================
    //  Template mark dragging
    // =========================================================================

    private void Mark_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not ScanMarkItem item) return;
        // Only the left button selects or drags; other buttons fall through unhandled.
        if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;

        // A still click selects; a drag below leaves the selection alone if it
        // was already selected (click selected -> drag again -> click again =
        // deselect). Toggling on pointer-press would instead flip-flop while a
        // drag is in progress.
        _wasSelected = item.IsSelected;
        (DataContext as FieldCalibrationViewModel)?.SelectMark(item);

        _dragging = item;
        _dragStart = e.GetPosition(MarksLayer);
        _moved = false;
        // Capture keeps move and release events coming to this mark when the pointer leaves it
        // during a drag.
        e.Pointer.Capture(c);
        // Take keyboard focus so a key press right after a click reaches the
        // key handler, which is parked on this canvas.
        ScanCanvas.Focus();
        e.Handled = true;
    }

    private void Mark_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging is null) return;

        var p = e.GetPosition(MarksLayer);
        if (!_moved && Math.Abs(p.X - _dragStart.X) + Math.Abs(p.Y - _dragStart.Y) < DragThresholdPx()) return;

        _moved = true;
        // The mark follows the pointer live. The view model hears of the drag only once, through
        // MarksChanged on release.
        _dragging.MoveTo(p.X, p.Y);
        e.Handled = true;
    }

    private void Mark_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragging is null) return;

        var vm = DataContext as FieldCalibrationViewModel;
        if (_moved)
            vm?.MarksChanged();            // a real drag
        else if (_wasSelected)
            vm?.SelectMark(null);          // a tap on the already-selected mark: deselect

        // Cleared on every release so later moves no longer move this mark.
        _dragging = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    // =========================================================================
    //  Check photo mark dragging - photo-space, same logic as the template.
    // =========================================================================

    private void CheckMark_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not ScanMarkItem item) return;
        if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;

        // A still click selects; a drag below leaves the selection alone if it
        // was already selected (click selected -> drag again -> click again =
        // deselect). Toggling on pointer-press would instead flip-flop while a
        // drag is in progress.
        _checkWasSelected = item.IsSelected;
        (DataContext as FieldCalibrationViewModel)?.SelectCheckMark(item);

        _checkDragging = item;
        _checkDragStart = e.GetPosition(CheckLayer);
        _checkMoved = false;
        e.Pointer.Capture(c);
        // Take keyboard focus so a key press right after a click reaches the
        // key handler, which is parked on this canvas.
        CheckCanvas.Focus();
        e.Handled = true;
    }

    private void CheckMark_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_checkDragging is null) return;

        var p = e.GetPosition(CheckLayer);
        var checkMmPerPx = (DataContext as FieldCalibrationViewModel)?.CheckMmPerPx ?? 1.0;
        // This is the same 3-screen-pixel threshold as DragThresholdPx, expressed in photo pixels
        // using the check scale.
        var threshold = 3.0 / Math.Max(1e-6, CheckCanvas.CurrentZoom * checkMmPerPx);
        if (!_checkMoved && Math.Abs(p.X - _checkDragStart.X) + Math.Abs(p.Y - _checkDragStart.Y) < threshold) return;

        _checkMoved = true;
        _checkDragging.MoveTo(p.X, p.Y);
        e.Handled = true;
    }

    private void CheckMark_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_checkDragging is null) return;

        var vm = DataContext as FieldCalibrationViewModel;
        if (_checkMoved)
            vm?.CheckMarksChanged();       // a real drag
        else if (_checkWasSelected)
            vm?.SelectCheckMark(null);     // a tap on the already-selected mark: deselect

        _checkDragging = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Converts a 3-screen-pixel drag threshold into scan pixels, where CurrentZoom times MmPerPx
    /// is screen pixels per scan pixel. At zoom 4 and 0.5 mm/px that product is 2, so a drag starts
    /// after 1.5 scan pixels.
    /// </summary>
    private double DragThresholdPx()
    {
        // A few screen pixels, expressed in scan pixels.
        var mm = (DataContext as FieldCalibrationViewModel)?.MmPerPx ?? 1.0;
        // The 1e-6 floor keeps a zero zoom or scale from dividing by zero.
        var screenPerScanPx = Math.Max(1e-6, ScanCanvas.CurrentZoom * mm);
        return 3.0 / screenPerScanPx;
    }

    // =========================================================================
    //  Keyboard
    // =========================================================================

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base runs first, and every branch below skips events that are already handled.
        base.OnKeyDown(e);

        // Esc deselects the current mark (template side).
        if (!e.Handled && e.Key == Key.Escape &&
            DataContext is FieldCalibrationViewModel vm && vm.SelectedMark is not null)
        {
            // The template selection is cleared first. When both sides have a selection, a second
            // Escape clears the check side.
            vm.SelectMark(null);
            e.Handled = true;
            return;
        }

        // Esc deselects the current mark (check side).
        if (!e.Handled && e.Key == Key.Escape &&
            DataContext is FieldCalibrationViewModel vc && vc.SelectedCheckMark is not null)
        {
            vc.SelectCheckMark(null);
            e.Handled = true;
            return;
        }

        // Backspace / Delete toggles exclusion of the selected check mark - only
        // when the check canvas has keyboard focus and no text box is typing.
        if (!e.Handled && e.Key is (Key.Back or Key.Delete) && e.Source is not TextBox &&
            DataContext is FieldCalibrationViewModel vcm && vcm.SelectedCheckMark is not null &&
            CheckCanvas.IsKeyboardFocusWithin)
        {
            // This branch is reached only while the check canvas holds focus; otherwise the key
            // falls through to the template branch below. Execute does nothing until subscribed,
            // and the empty error handler keeps a failure from surfacing here.
            vcm.ExcludeCheckMarkCommand.Execute()
               .Subscribe(_ => { }, _ => { });
            e.Handled = true;
            return;
        }

        // Backspace / Delete toggles exclusion.
        if (e.Handled || e.Key is not (Key.Back or Key.Delete)) return;
        if (DataContext is not FieldCalibrationViewModel vm2 || vm2.SelectedMark is null) return;
        if (e.Source is TextBox) return;   // do not hijack typing

        // The template side has no focus check, so this also runs when focus is outside both
        // canvases.
        vm2.ExcludeMarkCommand.Execute()
           .Subscribe(_ => { }, _ => { });
        e.Handled = true;
    }
}
