using Avalonia;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive.Linq;

namespace DorleLix.Modules.Shared.Features.Gcode;

/// <summary>
/// Direct editing of a G-code drawing on the canvas: selection, scale/rotate handles and moving
/// over the drawing's bounds.
///
/// It never touches a geometry — it composes gestures onto the host's placement and publishes
/// the drawing's pending transform. <see cref="SetDrawingBounds"/> is the single place the bounds
/// are supplied.
/// </summary>
public sealed class GCodeCanvasEditor : ReactiveObject {
    /// <summary>
    /// The PressedOn states are presses that have not yet moved past DragThresholdPx.
    /// </summary>
    private enum State {
        Idle,           // nothing in progress
        PressedOnHandle,
        PressedOnBody,
        PressedOnEmpty,
        DraggingMove,
        DraggingHandle
    }

    /// <summary>
    /// Movement, in screen pixels, before a press turns into a drag. Below it the press is treated
    /// as a click on the shape.
    /// </summary>
    public const double DragThresholdPx = 3.0;

    private readonly IGCodePlacementHost _host;
    private readonly Func<Point> _canvasOriginMm;

    private Rect? _drawingBounds;   // canvas mm, before the placement transform
    private Matrix _pending = Matrix.Identity;
    /// <summary>This gesture's delta; composed onto <see cref="_pending"/> once it ends.</summary>
    private Matrix _live = Matrix.Identity;

    private State _state = State.Idle;
    private Point _pressPoint;
    /// <summary>Zoom sampled at press; the threshold is measured in screen pixels.</summary>
    private double _zoomAtPress = 1.0;
    private bool _wasAlreadySelected;
    private HandlePosition _pressedHandle;
    private Rect _gestureBounds;

    /// <summary>
    /// Builds the editor for a canvas. <paramref name="canvasOriginMm" /> is the point that maps
    /// to (0,0) of drawing coordinates.
    /// </summary>
    public GCodeCanvasEditor(IGCodePlacementHost host, Func<Point> canvasOriginMm) {
        _host = host;
        _canvasOriginMm = canvasOriginMm;
    }

    #region Public state

    [Reactive] public bool IsSelected { get; private set; }
    [Reactive] public SelectionHandleMode HandleMode { get; private set; } = SelectionHandleMode.Scale;

    /// <summary>
    /// Composition of the committed transform and the current gesture's transform.
    /// </summary>
    [Reactive] public Matrix GestureTransform { get; private set; } = Matrix.Identity;

    /// <summary>Displayed selection box (bounds + committed transform), in canvas mm.</summary>
    [Reactive] public Rect? SelectionBoundsCanvasMm { get; private set; }

    /// <summary>Untransformed bounds used as drag start; the drag transform is applied by the canvas.</summary>
    [Reactive] public Rect? DragBoundsMm { get; private set; }

    [Reactive] public Matrix? DragTransform { get; private set; }

    /// <summary>True while an actual drag is in progress.</summary>
    public bool IsDragging => _state is State.DraggingMove or State.DraggingHandle;

    #endregion

    #region Setup

    /// <summary>
    /// Gives the editable drawing's bounds in canvas mm, before the placement transform.
    /// Resets any pending transform and keeps the selection. <c>null</c> means no drawing to edit
    /// and pulls the selection off.
    /// </summary>
    public void SetDrawingBounds(Rect? boundsMm) {
        _drawingBounds = boundsMm;
        // The set's own bounds are the source; previous transforms don't apply.
        _pending = Matrix.Identity;
        // Non-null bounds keep the selection and the gesture state; only null clears them.
        if (boundsMm is null) {
            _live = Matrix.Identity;
            _state = State.Idle;
            IsSelected = false;
        }
        Publish();
    }

    /// <summary>Toggles scale/rotate handles.</summary>
    public void ToggleHandleMode() {
        HandleMode = HandleMode == SelectionHandleMode.Scale
            ? SelectionHandleMode.Rotate
            : SelectionHandleMode.Scale;
    }

    /// <summary>
    /// Clears the selection and returns the handles to scale mode.
    /// </summary>
    public void ClearSelection() {
        if (!IsSelected) {
            return;
        }
        IsSelected = false;
        HandleMode = SelectionHandleMode.Scale;
        Publish();
    }

    #endregion

    #region Gestures

    /// <summary>
    /// Press on the canvas, in canvas mm. <c>true</c> when this editor owns the press (handle
    /// or body); <c>false</c> lets pan/selection pass through (press on empty, no drawing or
    /// placement not allowed).
    /// </summary>
    public bool PointerDown(Point canvasMm, double zoom) {
        // Normalizes a leftover press on empty so it doesn't block the body.
        if (_state == State.PressedOnEmpty) {
            _state = State.Idle;
        }
        // A press that arrives while another press or drag is active is not taken over.
        if (_state is not State.Idle) {
            return false;
        }
        if (!_host.CanPlaceOnCanvas) {
            ClearSelection();
            return false;
        }
        if (DisplayedBoundsCanvasMm is not { } bounds) {
            ClearSelection();
            return false;
        }
        _pressPoint = canvasMm;
        // A non-positive zoom falls back to 1, so the pixel-to-mm divisions below never use zero
        // or a negative value.
        _zoomAtPress = zoom > 0.0 ? zoom : 1.0;
        // These bounds are fixed for the whole gesture, so the scale anchor and rotation center do
        // not follow intermediate updates.
        _gestureBounds = bounds;

        // Handles are tested before the body, so a handle lying over the body takes the press.
        if (IsSelected && HitTestHandle(canvasMm, _zoomAtPress) is { } handle) {
            _pressedHandle = handle;
            _state = State.PressedOnHandle;
            return true;
        }
        // A 6 px screen margin converted to mm; at zoom 2 the box grows by 3 mm on each side.
        if (bounds.Inflate(6.0 / _zoomAtPress).Contains(canvasMm)) {
            // This is recorded before selecting, so a first click only selects and a later click
            // toggles the mode.
            _wasAlreadySelected = IsSelected;
            if (!IsSelected) {
                IsSelected = true;
                HandleMode = SelectionHandleMode.Scale;
                Publish();
            }
            _state = State.PressedOnBody;
            return true;
        }
        _state = State.PressedOnEmpty;
        return false;
    }

    /// <summary>Pointer move; past the threshold, turns the press into a drag.</summary>
    public void PointerMove(Point canvasMm, bool snap) {
        switch (_state) {
            case State.PressedOnBody when ExceedsThreshold(canvasMm):
                _state = State.DraggingMove;
                UpdateDrag(canvasMm, snap);
                break;
            case State.PressedOnHandle when ExceedsThreshold(canvasMm):
                _state = State.DraggingHandle;
                UpdateDrag(canvasMm, snap);
                break;
            case State.DraggingMove:
            case State.DraggingHandle:
                UpdateDrag(canvasMm, snap);
                break;
        }
    }

    /// <summary>
    /// Release. <paramref name="panned"/> tells a release on empty whether the viewport was
    /// panned; then the selection is kept.
    /// </summary>
    public void PointerUp(Point canvasMm, bool panned = false) {
        State before = _state;
        // The state is reset to Idle before the switch runs. Publish inside Commit therefore sees
        // no drag and clears DragBoundsMm and DragTransform.
        _state = State.Idle;
        switch (before) {
            case State.PressedOnBody:
                // A click just selects; only a click on an already selected drawing flips the mode.
                if (_wasAlreadySelected) {
                    ToggleHandleMode();
                }
                break;
            case State.PressedOnEmpty:
                if (!panned) {
                    ClearSelection();
                }
                break;
            case State.DraggingMove or State.DraggingHandle:
                Commit();
                break;
        }
    }

    /// <summary>Cancels the gesture without applying it; the set's bounds are untouched.</summary>
    public void Cancel() {
        bool wasDragging = IsDragging;
        // Idle is set before Publish so the drag bounds and transform are cleared. A press that
        // never became a drag did not change _live, so there is nothing to republish.
        _state = State.Idle;
        if (!wasDragging) {
            return;
        }
        _live = Matrix.Identity;
        Publish();
    }

    /// <summary>
    /// Escape: first cancels a gesture in progress, then clears the selection. Returns
    /// <c>false</c> when there was nothing to handle.
    /// </summary>
    public bool HandleEscape() {
        if (_state is not State.Idle) {
            Cancel();
            return true;
        }
        if (!IsSelected) {
            return false;
        }
        ClearSelection();
        return true;
    }

    /// <summary>
    /// Arrow-key nudge, in canvas mm. Composes like a completed translation drag, so the set's
    /// own bounds never change. Returns <c>false</c> with nothing selected/loaded, during a
    /// pointer gesture or for an identity delta.
    /// </summary>
    public bool Nudge(Vector deltaCanvasMm) {
        if (!IsSelected || _drawingBounds is null || !_host.CanPlaceOnCanvas
            || _state is not (State.Idle or State.PressedOnEmpty)) {
            return false;
        }
        Matrix delta = Matrix.CreateTranslation(deltaCanvasMm.X, deltaCanvasMm.Y);
        if (IsIdentity(delta)) {
            return false;
        }
        Apply(delta);
        return true;
    }

    /// <summary>
    /// Hit test in screen pixels over displayed bounds, in canvas mm. <c>null</c> with nothing
    /// selected/loaded.
    /// </summary>
    public HandlePosition? HitTestHandle(Point canvasMm, double zoom) {
        if (!IsSelected
            || SelectionBoundsCanvasMm is not { } bounds
            || !_host.CanPlaceOnCanvas) {
            return null;
        }
        return SelectionHandleHitTester.HitTest(
            bounds, HandleMode, canvasMm, zoom > 0.0 ? zoom : 1.0);
    }

    #endregion

    #region Gesture internals

    private void UpdateDrag(Point current, bool snap) {
        if (_state == State.DraggingMove) {
            _live = SelectionTransformMath.CreateMoveDelta(_pressPoint, current);
            Publish();
            return;
        }

        if (HandleMode == SelectionHandleMode.Scale) {
            // Opposite corner/edge, aspect locked, limits by the drawing's scale.
            Point anchor = SelectionHandleHitTester.GetAnchor(_gestureBounds, _pressedHandle);
            (double minimum, double maximum) = GCodePlacementMath.ScaleFactorRange(_host.Placement.Scale);
            _live = GCodePlacementMath.CreateUniformScaleDelta(anchor, _pressPoint, current, minimum, maximum);
        } else {
            // Center of the bounds.
            _live = SelectionTransformMath.CreateRotateDelta(
                _gestureBounds.Center, _pressPoint, current, snap);
        }
        Publish();
    }

    private void Commit() {
        Matrix delta = _live;
        _live = Matrix.Identity;
        // An identity delta still publishes so that the reset _live and the drag properties reach
        // the view.
        if (IsIdentity(delta)) {
            Publish();
            return;
        }
        Apply(delta);
    }

    /// <summary>
    /// Composes <paramref name="delta"/> onto the placement around its visual pivot and publishes
    /// the new transform. Shared by the pointer gestures and nudge.
    /// </summary>
    private void Apply(Matrix delta) {
        GCodePlacement current = _host.Placement;
        // The pivot comes from the placement before the delta is applied.
        Point pivot = GCodePlacementMath.PivotCanvasMm(
            current, _host.TransformPivotMm, _canvasOriginMm());
        // The pending transform is composed and published before the host placement is assigned,
        // so the displayed box already includes the delta when the host receives the new
        // placement.
        _pending *= delta;
        Publish();
        _host.Placement = GCodePlacementMath.Apply(current, pivot, delta);
    }

    /// <summary>
    /// Distance from press to current, in canvas mm, against the pixel threshold converted at
    /// the zoom sampled on press.
    /// </summary>
    private bool ExceedsThreshold(Point current) {
        // At zoom 4 the 3 px threshold is 0.75 mm, and the comparison is strict.
        double thresholdMm = DragThresholdPx / _zoomAtPress;
        double dx = current.X - _pressPoint.X;
        double dy = current.Y - _pressPoint.Y;
        return Math.Sqrt((dx * dx) + (dy * dy)) > thresholdMm;
    }

    /// <summary>
    /// The linear part uses a 1e-9 tolerance, while translation in mm uses the looser 1e-6.
    /// </summary>
    private static bool IsIdentity(Matrix m) =>
        Math.Abs(m.M11 - 1.0) < 1e-9 && Math.Abs(m.M22 - 1.0) < 1e-9
        && Math.Abs(m.M12) < 1e-9 && Math.Abs(m.M21) < 1e-9
        && Math.Abs(m.M31) < 1e-6 && Math.Abs(m.M32) < 1e-6;

    #endregion

    #region Publishing

    /// <summary>
    /// Drawing bounds moved into canvas mm by the canvas origin, without any transform.
    /// </summary>
    private Rect? BaseBoundsCanvasMm {
        get {
            if (_drawingBounds is not { } boundsMm) {
                return null;
            }
            Point origin = _canvasOriginMm();
            return boundsMm.Translate(new Vector(origin.X, origin.Y));
        }
    }

    /// <summary>
    /// Base bounds with the committed transform applied, in canvas mm — the displayed box.
    /// </summary>
    private Rect? DisplayedBoundsCanvasMm {
        get {
            if (BaseBoundsCanvasMm is not { } inCanvas) {
                return null;
            }
            // Under rotation this is the axis-aligned box around the transformed rectangle, so it
            // is larger than the drawing's own rectangle.
            return inCanvas.TransformToAABB(_pending);
        }
    }

    /// <summary>
    /// Recomputes the selection bounds, the gesture transform and, while dragging, the drag
    /// bounds and transform.
    /// </summary>
    private void Publish() {
        Rect? displayed = DisplayedBoundsCanvasMm;
        // With Avalonia's row-vector matrices, the committed transform applies first and the live
        // gesture delta applies after it.
        Matrix transform = _pending * _live;
        GestureTransform = transform;

        // Off means no box, in any state.
        SelectionBoundsCanvasMm = IsSelected ? displayed : null;

        // The drag view receives the untransformed base bounds plus the full transform, so the
        // canvas applies both the committed and the live parts.
        if (IsDragging) {
            DragBoundsMm = BaseBoundsCanvasMm;
            DragTransform = transform;
        } else {
            DragBoundsMm = null;
            DragTransform = null;
        }
    }

    #endregion
}
