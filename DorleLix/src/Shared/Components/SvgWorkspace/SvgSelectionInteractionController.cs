/*
 * Turns pointer events from the workspace canvas into select-tool, shape, text and node-edit
 * gestures on the editor view model. PointerDown picks a pressed state from the active tool and
 * the hit tests. PointerMove promotes a pressed state to a dragging state once the pointer has
 * moved more than the drag threshold, calling the editor's Begin and Update methods. PointerUp, or
 * Cancel, returns to Idle and commits or undoes what that state started. The press point, the
 * press-time zoom and the hit data captured on press are read by the later calls, so the calls
 * must come in press, move, release order.
 */
using Avalonia;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using System;
using System.Linq;
using SvgWorkspaceObject = DorleLix.Modules.Shared.Features.Svg.SvgWorkspace.SvgWorkspaceObject;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// State machine for select-tool and node-edit mouse gestures, working with
/// <see cref="Avalonia.Point"/> in canvas mm space and the zoom at press time.
/// </summary>
public class SvgSelectionInteractionController
{
    /// <summary>
    /// All selection, drag and commit work is delegated to this editor; the controller only tracks
    /// which gesture is under way.
    /// </summary>
    private readonly SvgWorkspaceEditorViewModel _editor;

    /// <summary>
    /// 3 screen pixels, divided by the press-time zoom to yield a canvas mm threshold.
    /// </summary>
    public const double DragThresholdPx = 3.0;

    /// <summary>
    /// Current gesture phase. Every public pointer method branches on it, and only PointerDown
    /// moves it out of Idle.
    /// </summary>
    private SvgSelectionInteractionController.State _state = SvgSelectionInteractionController.State.Idle;
    /// <summary>
    /// Canvas-mm position of the press. Every drag and rubber band is anchored here, not at the
    /// first move point.
    /// </summary>
    private Avalonia.Point _pressPoint;
    /// <summary>
    /// Zoom captured at press. Non-positive values are replaced by 1.0 so the threshold division in
    /// ExceedsThreshold never divides by zero.
    /// </summary>
    private double _zoomAtPress = 1.0;
    /// <summary>
    /// Whether the pressed object was already selected before this press; the release reads it to
    /// tell a re-click from a first click.
    /// </summary>
    private bool _wasAlreadySelected;
    /// <summary>
    /// Handle found by the press hit test, passed to BeginHandleDrag once the drag begins.
    /// </summary>
    private HandlePosition _pressedHandle;
    /// <summary>
    /// Node-edit hit result from the press. Its node, side or segment is used later by the move and
    /// release handlers.
    /// </summary>
    private NodeHit _nodeHit;
    /// <summary>
    /// Whether the pressed node was already selected, so a release without a drag can collapse a
    /// multi-node selection to it.
    /// </summary>
    private bool _nodeWasSelected;

    public SvgSelectionInteractionController(SvgWorkspaceEditorViewModel editor)
    {
        _editor = editor;
    }

    /// <summary>
    /// True once the gesture has crossed the drag threshold (move, handle, rubber band, shape creation or node drag).
    /// </summary>
    public bool IsDraggingGesture => _state is SvgSelectionInteractionController.State.DraggingMove or SvgSelectionInteractionController.State.DraggingHandle
        or SvgSelectionInteractionController.State.RubberBanding or SvgSelectionInteractionController.State.DraggingShape
        or SvgSelectionInteractionController.State.DraggingNodes or SvgSelectionInteractionController.State.DraggingNodeHandle
        or SvgSelectionInteractionController.State.NodeRubberBanding;

    /// <summary>
    /// Returns <c>true</c> when the gesture owns subsequent pointer moves.
    /// Returns <c>false</c> when no gesture was started (busy, unsupported tool, or an immediate toggle/select).
    /// </summary>
    public bool PointerDown(Avalonia.Point canvasMm, SvgWorkspaceObject? hitObject, double zoom, bool shift)
    {
        // A second press during an unfinished gesture is refused, which leaves that gesture
        // intact.
        if (_state != SvgSelectionInteractionController.State.Idle)
            return false;

        if (_editor.ActiveTool.IsShapeTool())
        {
            if (!_editor.CanDrawShapes)
                return false;
            // Shape tools only record the press and wait for the threshold. PointerUp has no case
            // for PressedShape, so a plain click creates nothing.
            _pressPoint = canvasMm;
            _zoomAtPress = zoom > 0 ? zoom : 1.0;
            _state = SvgSelectionInteractionController.State.PressedShape;
            return true;
        }

        if (_editor.ActiveTool == SvgCanvasTool.Text)
        {
            if (!_editor.CanDrawShapes)
                return false;
            // Text is not a drag shape — a click (and an accidental drag) both drop it at the press
            // point, so there is no threshold to cross before acting.
            _pressPoint = canvasMm;
            _state = SvgSelectionInteractionController.State.PressedText;
            return true;
        }

        if (_editor.ActiveTool == SvgCanvasTool.EditNodes)
            return NodePointerDown(canvasMm, hitObject, zoom, shift);

        // Any remaining tool starts no gesture here.
        if (_editor.ActiveTool != SvgCanvasTool.Select)
            return false;

        _pressPoint = canvasMm;
        _zoomAtPress = zoom > 0 ? zoom : 1.0;

        // Handle hit testing takes priority over object hit testing
        var bounds = _editor.SelectionBoundsCanvasMm;
        // Handles exist only while selection bounds exist. Their hit area depends on the current
        // handle mode and on the press-time zoom.
        if (bounds != null)
        {
            var handleHit = SelectionHandleHitTester.HitTest(
                bounds.Value, _editor.HandleMode, canvasMm, _zoomAtPress);

            if (handleHit != null)
            {
                _pressedHandle = handleHit.Value;
                _state = SvgSelectionInteractionController.State.PressedOnHandle;
                return true;
            }
        }

        if (hitObject != null)
        {
            if (shift)
            {
                // Shift-click toggles membership at once and returns false, so no gesture follows
                // and the release finds the controller Idle.
                _editor.ToggleSelection(hitObject);
                return false;
            }

            // Captured before SelectOnly can change it. A press on an unselected object makes it
            // the sole selection, so a drag moves only that object. A press on an already-selected
            // object keeps the whole selection for the move.
            _wasAlreadySelected = _editor.IsSelected(hitObject);
            if (!_wasAlreadySelected)
                _editor.SelectOnly(hitObject);

            _state = SvgSelectionInteractionController.State.PressedOnObject;
            return true;
        }

        // An empty press either grows into a rubber band or, if released in place, clears the
        // selection.
        _state = SvgSelectionInteractionController.State.PressedOnEmpty;
        return true;
    }

    private bool NodePointerDown(Avalonia.Point canvasMm, SvgWorkspaceObject? hitObject, double zoom, bool shift)
    {
        _pressPoint = canvasMm;
        _zoomAtPress = zoom > 0 ? zoom : 1.0;

        var session = _editor.NodeEdit;
        if (session is null)
        {
            // No editable object loaded; a click may still pick an object to edit.
            if (hitObject != null)
            {
                // With no node-edit session, clicking an object selects it and lets the editor
                // report if it cannot be node-edited. No gesture is started.
                _editor.SelectOnly(hitObject);
                _editor.NotifyNodeEditUnavailableIfNeeded();
                return false;
            }

            _state = SvgSelectionInteractionController.State.NodePressedEmpty;
            return true;
        }

        // Node hit testing uses the press-time zoom, like the drag threshold.
        var hit = _editor.HitTestNodes(canvasMm, _zoomAtPress);
        _nodeHit = hit;
        switch (hit.Kind)
        {
            case NodeHitKind.Handle:
                _state = SvgSelectionInteractionController.State.NodePressedHandle;
                return true;

            case NodeHitKind.Node:
                if (shift)
                {
                    _editor.ToggleNodeSelection(hit.Node!);
                    return false;
                }

                // Same pattern as for objects. An unselected node becomes the only selected node,
                // while an already-selected node keeps the multi-node selection so that all of it
                // is dragged.
                _nodeWasSelected = session.Selected.Contains(hit.Node!);
                if (!_nodeWasSelected)
                    _editor.SelectNodes(new[] { hit.Node! });

                _state = SvgSelectionInteractionController.State.NodePressedNode;
                return true;

            case NodeHitKind.Segment:
                _state = SvgSelectionInteractionController.State.NodePressedSegment;
                return true;
        }

        // A press that misses every node but lands on a different object switches to that object
        // instead of starting a node gesture.
        if (hitObject != null && hitObject != session.Object)
        {
            _editor.SelectOnly(hitObject);
            _editor.NotifyNodeEditUnavailableIfNeeded();
            return false;
        }

        _state = SvgSelectionInteractionController.State.NodePressedEmpty;
        return true;
    }

    public void PointerMove(Avalonia.Point canvasMm, bool modifier)
    {
        // Each pressed state waits for ExceedsThreshold, then switches to its dragging state. It
        // begins the editor operation at the press point and immediately applies the current
        // point, so the distance moved below the threshold is not lost. Example: at zoom 2 the
        // threshold is 1.5 mm. A move of (1, 1) mm from the press (about 1.41 mm) stays pressed,
        // while (1.2, 1) mm (about 1.56 mm) starts the drag.
        switch (_state)
        {
            case SvgSelectionInteractionController.State.NodePressedNode:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.DraggingNodes;
                _editor.BeginNodeDrag(_pressPoint);
                _editor.UpdateNodeDrag(canvasMm);
                break;

            case SvgSelectionInteractionController.State.NodePressedSegment:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.DraggingNodes;
                // Dragging a segment first selects its end nodes, so the node drag moves the
                // segment along with them.
                _editor.SelectSegmentEnds(_nodeHit.Segment!);
                _editor.BeginNodeDrag(_pressPoint);
                _editor.UpdateNodeDrag(canvasMm);
                break;

            case SvgSelectionInteractionController.State.NodePressedHandle:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.DraggingNodeHandle;
                // A handle drag needs both the node and the side whose handle was hit.
                _editor.BeginNodeHandleDrag(_nodeHit.Node!, _nodeHit.Side, _pressPoint);
                _editor.UpdateNodeDrag(canvasMm);
                break;

            case SvgSelectionInteractionController.State.NodePressedEmpty:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.NodeRubberBanding;
                _editor.UpdateRubberBand(_pressPoint, canvasMm);
                break;

            case SvgSelectionInteractionController.State.DraggingNodes:
            case SvgSelectionInteractionController.State.DraggingNodeHandle:
                _editor.UpdateNodeDrag(canvasMm);
                break;

            case SvgSelectionInteractionController.State.NodeRubberBanding:
                _editor.UpdateRubberBand(_pressPoint, canvasMm);
                break;

            case SvgSelectionInteractionController.State.PressedOnObject:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.DraggingMove;
                _editor.BeginMoveDrag(_pressPoint);
                // The modifier flag is forwarded on every update, not only the first one.
                _editor.UpdateDrag(canvasMm, modifier);
                break;

            case SvgSelectionInteractionController.State.PressedOnHandle:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.DraggingHandle;
                _editor.BeginHandleDrag(_pressedHandle, _pressPoint);
                _editor.UpdateDrag(canvasMm, modifier);
                break;

            case SvgSelectionInteractionController.State.PressedOnEmpty:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.RubberBanding;
                _editor.UpdateRubberBand(_pressPoint, canvasMm);
                break;

            case SvgSelectionInteractionController.State.PressedShape:
                if (!ExceedsThreshold(canvasMm))
                    break;
                _state = SvgSelectionInteractionController.State.DraggingShape;
                _editor.BeginShapeDrag(_pressPoint);
                _editor.UpdateShapeDrag(canvasMm, modifier);
                break;

            case SvgSelectionInteractionController.State.DraggingMove:
            case SvgSelectionInteractionController.State.DraggingHandle:
                _editor.UpdateDrag(canvasMm, modifier);
                break;

            case SvgSelectionInteractionController.State.RubberBanding:
                _editor.UpdateRubberBand(_pressPoint, canvasMm);
                break;

            case SvgSelectionInteractionController.State.DraggingShape:
                _editor.UpdateShapeDrag(canvasMm, modifier);
                break;

            // Text ignores movement; it is placed at the press point on release.
            case SvgSelectionInteractionController.State.PressedText:
                break;
        }
    }

    public void PointerUp(Avalonia.Point canvasMm, bool shift)
    {
        // The state is reset before any editor call, so the controller is Idle even if a commit
        // throws. PressedOnHandle, PressedShape and NodePressedHandle have no case here, so
        // releasing them without a drag does nothing.
        var state = _state;
        _state = SvgSelectionInteractionController.State.Idle;

        switch (state)
        {
            case SvgSelectionInteractionController.State.PressedOnObject:
                // Click on already-selected object toggles handle mode
                if (_wasAlreadySelected)
                    _editor.ToggleHandleMode();
                // Click on unselected object already committed selection on press
                break;

            case SvgSelectionInteractionController.State.PressedOnEmpty:
                _editor.ClearSelection();
                break;

            case SvgSelectionInteractionController.State.RubberBanding:
                // The band is updated to the release point before the commit, so the final
                // rectangle matches where the pointer was let go. The shift flag is passed on to
                // the commit.
                _editor.UpdateRubberBand(_pressPoint, canvasMm);
                _editor.CommitRubberBand(shift);
                break;

            case SvgSelectionInteractionController.State.DraggingMove:
            case SvgSelectionInteractionController.State.DraggingHandle:
                _editor.CommitDrag();
                break;

            case SvgSelectionInteractionController.State.DraggingShape:
                _editor.CommitShapeDrag();
                break;

            case SvgSelectionInteractionController.State.PressedText:
                _editor.CommitTextClick(_pressPoint);
                break;

            case SvgSelectionInteractionController.State.NodePressedNode:
                // Click on an already-selected node collapses a multi-node selection to it.
                if (_nodeWasSelected)
                    _editor.SelectNodes(new[] { _nodeHit.Node! });
                break;

            case SvgSelectionInteractionController.State.NodePressedSegment:
                _editor.SelectSegmentEnds(_nodeHit.Segment!);
                break;

            case SvgSelectionInteractionController.State.NodePressedEmpty:
                if (shift)
                    break;
                // A first plain click on empty space clears the selected nodes. A second one, with
                // no nodes left selected, clears the object selection. Shift suppresses both.
                if (_editor.NodeEdit is { Selected.Count: > 0 })
                    _editor.ClearNodeSelection();
                else
                    _editor.ClearSelection();
                break;

            case SvgSelectionInteractionController.State.DraggingNodes:
            case SvgSelectionInteractionController.State.DraggingNodeHandle:
                _editor.CommitNodeDrag();
                break;

            case SvgSelectionInteractionController.State.NodeRubberBanding:
                _editor.UpdateRubberBand(_pressPoint, canvasMm);
                _editor.CommitNodeRubberBand(shift);
                break;
        }
    }

    /// <summary>
    /// Only states that started an editor operation are undone. Pressed states that never crossed
    /// the threshold simply return to Idle with nothing to revert.
    /// </summary>
    public void Cancel()
    {
        var state = _state;
        _state = SvgSelectionInteractionController.State.Idle;

        switch (state)
        {
            case SvgSelectionInteractionController.State.RubberBanding:
                _editor.CancelRubberBand();
                break;
            case SvgSelectionInteractionController.State.DraggingMove:
            case SvgSelectionInteractionController.State.DraggingHandle:
                _editor.CancelDrag();
                break;
            case SvgSelectionInteractionController.State.DraggingShape:
                _editor.CancelShapeDrag();
                break;
            case SvgSelectionInteractionController.State.DraggingNodes:
            case SvgSelectionInteractionController.State.DraggingNodeHandle:
                _editor.CancelNodeDrag();
                break;
            case SvgSelectionInteractionController.State.NodeRubberBanding:
                _editor.CancelRubberBand();
                break;
        }
    }

    /// <summary>
    /// Escape priority: cancel any in-flight gesture; else leave a creation tool back to Select;
    /// else clear a live selection.
    /// </summary>
    public void HandleEscape()
    {
        if (_state != SvgSelectionInteractionController.State.Idle)
        {
            Cancel();
            return;
        }

        // In node editing, Escape first drops the node selection, and only a second Escape
        // switches to the Select tool.
        if (_editor.ActiveTool == SvgCanvasTool.EditNodes)
        {
            if (_editor.NodeEdit is { Selected.Count: > 0 } )
                _editor.ClearNodeSelection();
            else
                _editor.ActiveTool = SvgCanvasTool.Select;
            return;
        }

        // Other tools switch back to Select, and any object selection is cleared in the same key
        // press.
        if (_editor.ActiveTool != SvgCanvasTool.Select)
            _editor.ActiveTool = SvgCanvasTool.Select;

        if (_editor.HasSelection)
            _editor.ClearSelection();
    }

    /// <summary>
    /// Canvas cursor hit test against the selection handles while the select tool has bounds.
    /// </summary>
    public HandlePosition? HitTestHandle(Avalonia.Point canvasMm, double zoom)
    {
        // Only the Select tool shows handles. Any other tool, or no selection bounds, yields null.
        if (_editor.ActiveTool != SvgCanvasTool.Select)
            return null;

        var bounds = _editor.SelectionBoundsCanvasMm;
        if (bounds is null)
            return null;

        // Same non-positive zoom fallback as on press, so the cursor feedback matches the press
        // hit test.
        var z = zoom > 0 ? zoom : 1.0;
        return SelectionHandleHitTester.HitTest(bounds.Value, _editor.HandleMode, canvasMm, z);
    }

    private bool ExceedsThreshold(Avalonia.Point current)
    {
        // Converts the screen-pixel threshold to canvas mm using the press zoom. The comparison is
        // strict, so a move of exactly the threshold still counts as a click.
        var threshold = DragThresholdPx / _zoomAtPress;
        var dx = current.X - _pressPoint.X;
        var dy = current.Y - _pressPoint.Y;
        return Math.Sqrt(dx * dx + dy * dy) > threshold;
    }

    /// <summary>
    /// Pressed states wait for the drag threshold. Once it is crossed they become one of the seven
    /// states reported by IsDraggingGesture. PressedText never leaves its pressed state before
    /// release.
    /// </summary>
    private enum State
    {
        Idle,
        PressedOnHandle,
        PressedOnObject,
        PressedOnEmpty,
        PressedShape,
        PressedText,
        DraggingMove,
        DraggingHandle,
        RubberBanding,
        DraggingShape,
        NodePressedHandle,
        NodePressedNode,
        NodePressedSegment,
        NodePressedEmpty,
        DraggingNodes,
        DraggingNodeHandle,
        NodeRubberBanding
    }
}
