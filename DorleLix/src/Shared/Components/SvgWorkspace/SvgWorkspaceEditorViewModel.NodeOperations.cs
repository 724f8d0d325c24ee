/*
 * Applies node-level edits to the path in the active node-edit session, writes the rebuilt
 * geometry back into the SVG document, and also holds small handlers for tools, fields and
 * selection state. Each node command passes a delegate to ApplyNodeOperation. That method skips
 * the call when there is no session, a drag is running or the object is locked. A delegate that
 * returns false means nothing changed, so no commit follows. CommitNodeEdit then turns the model
 * into path data: an existing SvgPath is updated in place with a history record, while any other
 * visual element is swapped for a new SvgPath and the session is rebound to the reselected object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;
using Svg.Pathing;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Svg editing workspace: keeps a hidden <see cref="SvgLayerManagerViewModel"/> as the SVG data model
/// (edits flow through its invalidation), while exposing canvas tools, object methods and workspace rendering.
/// </summary>
public partial class SvgWorkspaceEditorViewModel
{
    public void JoinNodes(bool merge)
        => ApplyNodeOperation((model, selected) =>
        {
            // The merge flag chooses JoinNodes; otherwise JoinNodesWithSegment is used. A null
            // result counts as no change, so the selection stays as it was and nothing is
            // committed.
            var joined = merge
                ? PathNodeOperations.JoinNodes(model, selected)
                : PathNodeOperations.JoinNodesWithSegment(model, selected);
            if (joined == null)
            {
                return false;
            }

            // The selection becomes exactly the returned nodes, so the next command acts on the
            // result of the join rather than on the previous selection.
            selected.Clear();
            selected.UnionWith(joined);
            return true;
        });

    public void BreakNodes()
        => ApplyNodeOperation((model, selected) =>
        {
            var broken = PathNodeOperations.BreakAtNodes(model, selected);
            if (broken == null)
            {
                return false;
            }

            selected.Clear();
            selected.UnionWith(broken);
            return true;
        });

    /// <summary>
    /// The PathNodeOperations method is passed directly, so its own bool return decides whether a
    /// commit follows.
    /// </summary>
    public void SegmentsToLines()
        => ApplyNodeOperation(PathNodeOperations.SetSegmentsToLines);

    public void SegmentsToCurves()
        => ApplyNodeOperation(PathNodeOperations.SetSegmentsToCurves);

    public void SetNodeKind(PathNodeKind kind)
        => ApplyNodeOperation((model, selected) => PathNodeOperations.SetNodeKind(model, selected, kind));

    public void AlignNodes(NodeAlignAxis axis)
        => ApplyNodeOperation((model, selected) => PathNodeOperations.AlignNodes(model, selected, axis));

    public void ToggleNodeSmooth(PathNode node)
    {
        var session = NodeEdit;
        if (session == null)
        {
            return;
        }

        // Narrowing the selection to this one node makes the kind change apply only to it. Cusp
        // becomes Smooth, and any other kind becomes Cusp.
        session.Selected.Clear();
        session.Selected.Add(node);
        SetNodeKind(node.Kind == PathNodeKind.Cusp ? PathNodeKind.Smooth : PathNodeKind.Cusp);
    }

    private void ApplyNodeOperation(Func<PathModel, HashSet<PathNode>, bool> operation)
    {
        var session = NodeEdit;
        // Locked objects and edits during a drag are rejected before the delegate runs, so the
        // model and selection stay untouched.
        if (session == null
            || IsDragging
            || session.Object.EffectiveIsLocked)
        {
            return;
        }

        if (!operation(session.Model, session.Selected))
        {
            return;
        }

        // Keep only references valid in the rebuilt model.
        session.Selected.IntersectWith(new HashSet<PathNode>(session.Model.AllNodes));
        // The commit runs only after the operation reports a change and the selection has been
        // pruned.
        CommitNodeEdit();
    }

    private void CommitNodeEdit()
    {
        var layerManager = _layerManager;
        var svg = layerManager.SelectedSvg;
        var session = NodeEdit;
        // Without a document behind the selected SVG there is nothing to write into, so the edited
        // model is left uncommitted.
        if (session == null || svg?.Formatter?.SvgDoc is not SvgDocument)
        {
            return;
        }

        // An empty model means no nodes remain. The object is captured before EndNodeEdit so it
        // can still be deleted afterwards.
        if (session.Model.IsEmpty)
        {
            var nodesEmptied = session.Object;
            EndNodeEdit();
            layerManager.DeleteObject(nodesEmptied);
            return;
        }

        var segments = SvgPathModelWriter.ToSegments(session.Model);
        var workspaceObject = session.Object;

        // The old path data is read before assignment so the history entry holds both the previous
        // and the new segments.
        if (workspaceObject.Element is SvgPath livePath)
        {
            var oldPath = livePath.PathData;
            livePath.PathData = segments;
            layerManager.RecordHistory(new PathDataOperation(livePath, oldPath, segments));
            CommitGeometryMutation(svg, [workspaceObject]);
            RefreshNodeEditState();
            return;
        }

        // A non-path element can only be swapped if its parent is an SvgGroup; otherwise the
        // commit stops without changing the document.
        if (workspaceObject.Element is not SvgVisualElement current
            || current.Parent is not SvgGroup parent)
        {
            return;
        }

        var path = new SvgPath { PathData = segments };
        CopyElementAppearance(current, path);

        // _rebindingNodeEdit is true only while the replacement runs. The finally block clears it
        // even if ReplaceElementAndReselect throws.
        _rebindingNodeEdit = true;
        try
        {
            ReplaceElementAndReselect(svg, parent, current, path);
        }
        finally
        {
            _rebindingNodeEdit = false;
        }

        // Rebinding needs exactly one selected object after the swap. Zero or several selected
        // objects end the session instead.
        if (layerManager.SelectedObjects is not [var selectedObject])
        {
            EndNodeEdit();
            return;
        }

        session.Rebind(selectedObject);
        CommitGeometryMutation(svg, [selectedObject]);
        RefreshNodeEditState();
    }

    private void RestoreNodeEditSelection(SvgElement? element)
    {
        if (element == null || !IsNodeEditActive)
        {
            return;
        }

        // The match uses reference identity. If the element is no longer in the tree, the current
        // selection is left as it is.
        var workspaceObject = _layerManager.AllObjectsRecursive.FirstOrDefault(o => ReferenceEquals(o.Element, element));
        if (workspaceObject != null)
        {
            _layerManager.ReplaceSelection([workspaceObject]);
        }
    }

    private void SelectTool(SvgCanvasTool tool)
        => ActiveTool = tool;

    private void ToggleSelectionLock()
        => _layerManager.ToggleObjectsLock(_layerManager.SelectedObjects.ToList());

    private void ToggleProportions()
        => KeepProportions = !KeepProportions;

    private void ToggleFontBold()
        => FieldFontBold = !FieldFontBold;

    private void ToggleFontItalic()
        => FieldFontItalic = !FieldFontItalic;

    private void ReplicateSelectionAsTiles(int rows, int cols, double gapMm)
        => _layerManager.ReplicateSelectionAsTiles(rows, cols, gapMm);


    /// <summary>THIS IS CANVAS SPACE FOR DISPLAYING ONLY. DO NOT USE THIS FOR CALCULATIONS.</summary>
    private Rect? ReadoutBoundsInCanvasMm()
    {
        // Shifts the bounds by the negative content offset. For example, a left edge at 30 with
        // ContentOffsetX 10 reads out as 20. Null bounds stay null.
        return SelectionBoundsCanvasMm?
            .Translate(new Vector(-ContentOffsetX, -ContentOffsetY));
    }

    private void ApplyFieldX(double v) => ApplyFieldPosition(x: v);

    private void ApplyFieldY(double v) => ApplyFieldPosition(y: v);

    private void ApplyFieldWidth(double v) => ApplyFieldSize(width: v);

    private void ApplyFieldHeight(double v) => ApplyFieldSize(height: v);

    private void OnSelectionSyncComplete()
    {
        // Any pending text content edit is committed before the flags are recomputed from the new
        // selection.
        CommitTextContentEdit();
        HasSelection = _layerManager.SelectedObjects.Count > 0;
        CanDeleteSelection = _layerManager.SelectedObjects.Any(o => !o.EffectiveIsLocked);
        // HasSelection guards the All checks, because All returns true on an empty selection and
        // would otherwise report it as locked or as text.
        IsSelectionFullyLocked = HasSelection && _layerManager.SelectedObjects.All(o => o.EffectiveIsLocked);
        CanGroupSelection = _layerManager.CanGroupSelection;
        CanUngroupSelection = _layerManager.CanUngroupSelection;
        IsTextSelection = HasSelection && _layerManager.SelectedObjects.All(o => o.Element is SvgText);
        IsTextContentEditable = TryGetEditableTextRun(out _, out _);
        // Tracing is offered only when exactly one object is selected and it resolves to a
        // traceable image.
        CanTraceSelectedImage = _layerManager.SelectedObjects is [var traced] && ResolveTraceableImage(traced.Element) != null;
        RecomputeFillState();
        RecomputeStrokeState();
        // Every selection change resets the handles to scale mode.
        HandleMode = SelectionHandleMode.Scale;
        RecomputeSelectionBounds();
        RecomputeSelectionLayerBrush();
        SyncTextFieldsFromSelection();
        SyncPolygonFieldFromSelection();
        SyncShapeCornerRadiusFieldFromSelection();
    }

    /// <summary>
    /// The size tuple is ignored. Any size change recomputes selection bounds and, during text
    /// editing, the text edit bounds.
    /// </summary>
    private void TriggerUpdate((double Width, double Height) _)
    {
        RecomputeSelectionBounds();
        if (_editingTextObject is { } textObject)
        {
            UpdateTextEditBounds(textObject);
        }
    }

    /// <summary>
    /// One currently-selected element that <see cref="ConvertSelectionToCurvesAsync"/> can convert, paired with the workspace object
    /// it maps back to so the converted path can be swapped into (and re-selected from) the live document afterwards.
    /// </summary>
    private sealed record ConvertTarget(SvgWorkspaceObject Object, SvgVisualElement Element)
    {
        public bool IsText => Element is SvgText;
    }

    /// <summary>The outcome of scanning the current selection for <see cref="ConvertSelectionToCurvesAsync"/>, including why a selected object was skipped.</summary>
    private sealed class ConvertPlan
    {
        /// <summary>
        /// Targets holds the convertible elements, and each counter tallies one reason an object
        /// was skipped.
        /// </summary>
        public List<ConvertTarget> Targets { get; } = [];
        public int AlreadyPaths { get; set; }
        public int Unsupported { get; set; }
        public int Locked { get; set; }
        public int Hidden { get; set; }
    }

    private readonly record struct EditablePolygon(
        SvgWorkspaceObject Object,
        SvgVisualElement Element,
        SvgShapeFactory.PolygonShape Shape,
        double CornerRadius);

    private readonly partial record struct NodeSnapshot(
        PathNode Node,
        Point Position,
        Point? HandleIn,
        Point? HandleOut,
        PathNodeKind Kind);

    /// <summary>
    /// Fonts are enumerated once, on first access, with duplicate names removed and the rest
    /// sorted. Any exception falls back to a single-entry list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> SystemFontFamilies = new(static () =>
    {
        try
        {
            return [.. Avalonia.Media.FontManager.Current.SystemFonts.Select(f => f.Name).Distinct().OrderBy(n => n)];
        }
        catch
        {
            return ["Arial"];
        }
    });
}
