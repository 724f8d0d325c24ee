/*
 * Lets the user edit the nodes of the single selected SVG shape: it checks whether the layer
 * selection can be node-edited, opens a session over the shape's path model, and handles node
 * selection, hit testing, dragging, nudging and structural edits. Tool changes and layer-selection
 * changes start or end the session through TryBeginNodeEdit and EndNodeEdit. Every change to the
 * session's selection or geometry ends in RefreshNodeEditState or BumpNodeEditVersion, which
 * recompute the Can* flags and increment NodeEditVersion. A drag snapshots the nodes it touches;
 * each pointer move restores that snapshot and reapplies the full offset, then commit or cancel
 * ends it. InitializeNodeEditing must run first, because it creates the commands and
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Avalonia;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;
using DorleLix.Modules.Shared.ViewModels;



namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceEditorViewModel
{
    #region Edição de nós (subpasta NodeEdit)

    /// <summary>Bloqueios da seleção para editar nós (para a dica na UI).</summary>
    public static NodeEditBlocker GetNodeEditBlocker(IReadOnlyList<SvgWorkspaceObject> selection)
    {
        // Count checks come before selection[0] is read. The lock check comes before the element
        // type, so a locked group reports Locked, not Group.
        if (selection.Count == 0) return NodeEditBlocker.NoSelection;
        if (selection.Count > 1) return NodeEditBlocker.MultipleSelection;

        var obj = selection[0];
        if (obj.EffectiveIsLocked) return NodeEditBlocker.Locked;

        // Groups, text and images are matched first so each gets its own message. Any other
        // element is editable only if SvgPathModelReader.CanRead accepts it; otherwise it is
        // Unsupported.
        return obj.Element switch
        {
            SvgGroup => NodeEditBlocker.Group,
            SvgTextBase => NodeEditBlocker.Text,
            SvgImage => NodeEditBlocker.Image,
            _ when SvgPathModelReader.CanRead(obj.Element) => NodeEditBlocker.None,
            _ => NodeEditBlocker.Unsupported
        };
    }

    /// <summary>
    /// Unsupported and any unlisted value fall through to the generic message. The shown callers
    /// never pass None here.
    /// </summary>
    private static string DescribeBlocker(NodeEditBlocker blocker) => blocker switch
    {
        NodeEditBlocker.NoSelection => "Selecione um objeto para editar os nós dele.",
        NodeEditBlocker.MultipleSelection => "Selecione um único objeto para editar os nós.",
        NodeEditBlocker.Locked => "O objeto está travado. Destrave-o para editar os nós.",
        NodeEditBlocker.Group => "Um grupo não tem nós próprios. Desagrupe (Ctrl+Shift+G) ou selecione a forma pelo painel de camadas.",
        NodeEditBlocker.Text => "Texto não tem nós para editar.",
        NodeEditBlocker.Image => "Uma imagem não tem nós para editar. Use \"Vetorizar\" para transformá-la em desenho vetorial.",
        _ => "Este objeto não tem nós para editar."
    };

    /// <summary>
    /// There is only one dialog instance, so the title and message are overwritten before each
    /// opening.
    /// </summary>
    private void ShowShapeEditNotice(string title, string message)
    {
        ShapeEditNoticeDialog.Title = title;
        ShapeEditNoticeDialog.Message = message;
        ShapeEditNoticeDialog.Open();
    }

    /// <summary>
    /// Avisa quando a ferramenta Editar nós é trocada mas a seleção atual não é editável.
    /// </summary>
    public void NotifyNodeEditUnavailableIfNeeded()
    {
        // A running session means the selection was already editable, so there is nothing to
        // report.
        if (NodeEdit != null) return;

        var blocker = GetNodeEditBlocker(_layerManager.SelectedObjects);
        // An empty selection is not reported, so switching to the tool with nothing selected stays
        // silent.
        if (blocker is not (NodeEditBlocker.None or NodeEditBlocker.NoSelection))
            ShowShapeEditNotice("Editar nós", DescribeBlocker(blocker));
    }

    private bool TryBeginNodeEdit(bool notify)
    {
        // The old session, and any drag in progress, is torn down first. If the start then fails,
        // NodeEdit is left null rather than pointing at the previous object.
        EndNodeEdit();

        var blocker = GetNodeEditBlocker(_layerManager.SelectedObjects);
        if (blocker != NodeEditBlocker.None)
        {
            if (notify) ShowShapeEditNotice("Editar nós", DescribeBlocker(blocker));
            return false;
        }

        // A blocker of None guarantees exactly one selected object, so index 0 is valid. If no SVG
        // document is loaded, the start fails without any notice.
        var formatter = _layerManager.SelectedSvg?.Formatter;
        var obj = _layerManager.SelectedObjects[0];
        if (formatter?.SvgDoc is not { } doc) return false;

        // Even an element that CanRead accepted can yield a null or empty model; that case is
        // reported with the generic message.
        var model = SvgPathModelReader.Read(obj.Element);
        if (model == null || model.IsEmpty)
        {
            if (notify) ShowShapeEditNotice("Editar nós", "Este objeto não tem nós para editar.");
            return false;
        }

        // The session gets the document-to-millimetre matrix of the selected SVG and the current
        // content offset. Later offset changes are pushed to it by the subscription in
        // InitializeNodeEditing.
        var docToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(doc, formatter.SvgPath);
        NodeEdit = new SvgNodeEditSession(obj, model, docToMm, new Vector(ContentOffsetX, ContentOffsetY));
        RefreshNodeEditState();
        return true;
    }

    /// <summary>Encerra a edição de nós (descarta estado transitório; mudanças já foram salvas).</summary>
    public void EndNodeEdit()
    {
        // The drag is cancelled before the session is dropped, so the dragged nodes return to
        // their snapshot. This happens even when NodeEdit is already null.
        if (_nodeDragKind != NodeDragKind.None) CancelNodeDrag();
        if (NodeEdit == null) return;
        NodeEdit = null;
        RefreshNodeEditState();
    }

    /// <summary>Marca a sessão como alterada e avança a versão da edição de nós.</summary>
    private void BumpNodeEditVersion()
    {
        // The version is incremented even without a session. It is one rising counter that signals
        // every geometry or state change.
        NodeEdit?.Touch();
        NodeEditVersion++;
    }

    private void RefreshNodeEditState()
    {
        var session = NodeEdit;
        if (session == null)
        {
            // Without a session every flag is reset, and the version still moves once so the end
            // of editing is signalled.
            CanJoinNodes = CanBreakNodes = CanInsertNodes = false;
            CanDeleteNodes = HasNodeSelection = false;
            CanAlignNodes = CanConvertSegments = false;
            IsSelectedNodeSymmetric = IsSelectedNodeSmooth = IsSelectedNodeCusp = false;
            NodeEditVersion++;
            return;
        }

        var model = session.Model;
        var selected = session.Selected;
        HasNodeSelection = selected.Count > 0;
        CanDeleteNodes = selected.Count > 0;
        CanInsertNodes = PathNodeOperations.CanInsert(model, selected);
        CanJoinNodes = PathNodeOperations.CanJoin(model, selected);
        CanBreakNodes = PathNodeOperations.CanBreak(model, selected);
        CanConvertSegments = PathNodeOperations.CanConvertSegments(model, selected);
        CanAlignNodes = PathNodeOperations.CanAlign(model, selected);
        // A kind flag is true only when all selected nodes share that kind. For example, two
        // Smooth nodes set IsSelectedNodeSmooth; Smooth plus Cusp leaves all three false, and so
        // does an empty selection.
        var kinds = selected.Select(n => n.Kind).Distinct().ToList();
        IsSelectedNodeCusp = kinds.Count == 1 && kinds[0] == PathNodeKind.Cusp;
        IsSelectedNodeSmooth = kinds.Count == 1 && kinds[0] == PathNodeKind.Smooth;
        IsSelectedNodeSymmetric = kinds.Count == 1 && kinds[0] == PathNodeKind.Symmetric;
        BumpNodeEditVersion();
    }

    /// <summary>Faz hit-test de nós/segmentos sob o ponto (milímetros da canvas).</summary>
    public NodeHit HitTestNodes(Point canvasMm, double zoom)
    {
        var session = NodeEdit;
        // With no session this returns a None hit with no node.
        if (session == null) return new NodeHit(NodeHitKind.None, null, HandleSide.Out, default, 0);

        // The radius shrinks as zoom grows: zoom 2 gives 3.5 mm and zoom 0.5 gives 14 mm. A zoom
        // of zero or less is treated as 1, giving 7 mm.
        double rMm = 7.0 / (zoom > 0 ? zoom : 1.0); // ~7 px de tela, independente do zoom
        return PathNodeHitTester.HitTest(session.Model, session.LocalToCanvas, canvasMm, rMm, session.Selected);
    }

    /// <summary>Seleciona nós; <paramref name="additive"/> soma com a seleção atual (shift).</summary>
    public void SelectNodes(IEnumerable<PathNode> nodes, bool additive = false)
    {
        var session = NodeEdit;
        if (session == null) return;

        // Without additive the selection is replaced. With additive the nodes are merged by set
        // union, so duplicates add nothing.
        if (!additive) session.Selected.Clear();
        session.Selected.UnionWith(nodes);
        RefreshNodeEditState();
    }

    /// <summary>Alterna a seleção de um nó (shift+clique).</summary>
    public void ToggleNodeSelection(PathNode node)
    {
        var session = NodeEdit;
        if (session == null) return;

        // Remove returns false when the node was not selected, and the node is then added. One
        // call therefore flips its state.
        if (!session.Selected.Remove(node)) session.Selected.Add(node);
        RefreshNodeEditState();
    }

    public void ClearNodeSelection()
    {
        var session = NodeEdit;
        // Returns early when nothing is selected, so no refresh or version bump happens.
        if (session == null || session.Selected.Count == 0) return;
        session.Selected.Clear();
        RefreshNodeEditState();
    }

    public void SelectAllNodes()
    {
        if (NodeEdit is { } session)
            SelectNodes(session.Model.AllNodes);
    }

    /// <summary>Seleciona os nós das pontas do segmento (clique no traço).</summary>
    public void SelectSegmentEnds(SegmentRef segment)
    {
        var session = NodeEdit;
        // The subpath and segment indices are checked against the current model, so a stale
        // SegmentRef from before an edit is ignored.
        if (session == null || segment.Subpath >= session.Model.Subpaths.Count) return;
        var subpath = session.Model.Subpaths[segment.Subpath];
        if (segment.Segment >= subpath.SegmentCount) return;
        // This replaces the current selection; it does not add to it.
        SelectNodes(new[] { subpath.SegmentStart(segment.Segment), subpath.SegmentEnd(segment.Segment) });
    }

    /// <summary>Aplica a laçada de seleção (mm) acumulada.</summary>
    public void CommitNodeRubberBand(bool additive)
    {
        var band = RubberBandRectMm;
        // The band is cleared before the session check, so the rectangle goes away even when no
        // session exists.
        RubberBandRectMm = null;
        if (band is not { } rect || NodeEdit is not { } session) return;

        SelectNodes(PathNodeHitTester.NodesInRect(session.Model, session.LocalToCanvas, rect), additive);
    }

    public void BeginNodeDrag(Point startCanvasMm)
    {
        var session = NodeEdit;
        // A drag needs the inverse transform and at least one selected node. Otherwise no snapshot
        // is taken and _nodeDragKind stays None, so Update and Commit do nothing.
        if (session?.CanvasToLocal is not { } toLocal || session.Selected.Count == 0) return;

        // The start point is stored in local path coordinates, the same space as the node
        // positions, so the offsets need no further conversion.
        _nodeDragStartLocal = toLocal.Transform(startCanvasMm);
        CaptureSnapshot(session.Selected);
        _nodeDragKind = NodeDragKind.Nodes;
    }

    public void BeginNodeHandleDrag(PathNode node, HandleSide side, Point startCanvasMm)
    {
        var session = NodeEdit;
        if (session?.CanvasToLocal is not { } toLocal || node.Handle(side) is not { } handle) return;

        var startLocal = toLocal.Transform(startCanvasMm);
        // Example: with the handle at (10,5) and the press at (9,5), the grab is (1,0). The cursor
        // at (12,7) then puts the handle at (13,7), so the handle does not jump under the cursor.
        _nodeDragGrab = PathMath.Sub(handle, startLocal); // mantém o ponto de pega entre a alça e o cursor
        _nodeDragHandleNode = node;
        _nodeDragHandleSide = side;
        // Only the node that owns the handle is snapshotted.
        CaptureSnapshot(new[] { node });
        _nodeDragKind = NodeDragKind.Handle;
    }

    private void CaptureSnapshot(IEnumerable<PathNode> nodes)
    {
        // The snapshot is cleared first so a restore touches only the current drag's nodes. Kind
        // is saved alongside the geometry.
        _nodeDragSnapshot.Clear();
        foreach (var node in nodes)
            _nodeDragSnapshot.Add(new NodeSnapshot(node, node.Position, node.HandleIn, node.HandleOut, node.Kind));
    }

    private void RestoreSnapshot()
    {
        foreach (var s in _nodeDragSnapshot)
        {
            s.Node.Position = s.Position;
            s.Node.HandleIn = s.HandleIn;
            s.Node.HandleOut = s.HandleOut;
            s.Node.Kind = s.Kind;
        }
    }

    /// <summary>Atualiza o arrasto conforme o ponteiro (a partir do snapshot — idempotente).</summary>
    public void UpdateNodeDrag(Point currentCanvasMm)
    {
        var session = NodeEdit;
        if (session?.CanvasToLocal is not { } toLocal || _nodeDragKind == NodeDragKind.None) return;

        var current = toLocal.Transform(currentCanvasMm);
        // Restoring before moving makes each update absolute rather than cumulative. A pointer at
        // start+3 and then start+5 gives a total move of 5, not 8.
        RestoreSnapshot();

        if (_nodeDragKind == NodeDragKind.Nodes)
        {
            double dx = current.X - _nodeDragStartLocal.X;
            double dy = current.Y - _nodeDragStartLocal.Y;
            // The snapshot holds the selection as it was when the drag began.
            foreach (var s in _nodeDragSnapshot)
                PathNodeOperations.MoveNode(s.Node, dx, dy);
        }
        else if (_nodeDragHandleNode is { } node)
        {
            PathNodeOperations.MoveHandle(node, _nodeDragHandleSide, PathMath.Add(current, _nodeDragGrab));
        }

        BumpNodeEditVersion();
    }

    /// <summary>Confirma o arrasto (grava a edição; uma única entrada de undo).</summary>
    public void CommitNodeDrag()
    {
        if (_nodeDragKind == NodeDragKind.None) return;

        // Only position and handles are compared, not Kind. A press and release without movement
        // therefore counts as unchanged.
        bool changed = _nodeDragSnapshot.Any(s =>
            s.Position != s.Node.Position || s.HandleIn != s.Node.HandleIn ||
            s.HandleOut != s.Node.HandleOut);

        // Drag state is cleared first. An unchanged drag only refreshes the flags and records no
        // edit.
        EndNodeDrag();
        if (changed) CommitNodeEdit();
        else RefreshNodeEditState();
    }

    public void CancelNodeDrag()
    {
        if (_nodeDragKind == NodeDragKind.None) return;
        // Restore must run before EndNodeDrag, because EndNodeDrag empties the snapshot.
        RestoreSnapshot();
        EndNodeDrag();
        RefreshNodeEditState();
    }

    private void EndNodeDrag()
    {
        _nodeDragKind = NodeDragKind.None;
        _nodeDragHandleNode = null;
        _nodeDragSnapshot.Clear();
    }

    /// <summary>Desloca os nós selecionados com as setas do teclado (mm de papel).</summary>
    public void NudgeNodes(double dxMm, double dyMm)
    {
        var session = NodeEdit;
        // Nudging is ignored while IsDragging is set.
        if (session?.CanvasToLocal is not { } toLocal || session.Selected.Count == 0 || IsDragging) return;

        // Transforming two points and taking their difference cancels the translation, so only the
        // linear part applies. If local = 2 × canvas + t, a nudge of (1,0) mm moves nodes by (2,0)
        // local units.
        var origin = toLocal.Transform(new Point(0, 0));
        var moved = toLocal.Transform(new Point(dxMm, dyMm));
        foreach (var node in session.Selected)
            PathNodeOperations.MoveNode(node, moved.X - origin.X, moved.Y - origin.Y);
        // Each key press is committed as its own edit.
        CommitNodeEdit();
    }

    /// <summary>Insere nós nos meios dos segmentos entre nós selecionados.</summary>
    public void InsertNodes()
    {
        // The new nodes join the selection, and the lambda reports whether anything was inserted.
        ApplyNodeOperation((model, selected) =>
        {
            var inserted = PathNodeOperations.InsertNodesInSelectedSegments(model, selected);
            selected.UnionWith(inserted);
            return inserted.Count > 0;
        });
    }

    /// <summary>Insere um nó no ponto clicado do segmento.</summary>
    public bool InsertNodeAt(NodeHit hit)
    {
        // The return value only says the operation was dispatched for a segment hit, not what it
        // produced.
        if (hit.Kind != NodeHitKind.Segment || NodeEdit == null) return false;

        ApplyNodeOperation((model, selected) =>
        {
            // The node is placed at parameter hit.T along the segment that was hit, and it becomes
            // the only selected node.
            var node = PathNodeOperations.InsertNode(model, hit.Segment, hit.T);
            selected.Clear();
            selected.Add(node);
            return true;
        });
        return true;
    }

    /// <summary>Apaga os nós selecionados.</summary>
    public void DeleteNodes(bool preserveShape = true)
    {
        // By default preserveShape is true, and the operation's result is passed straight back.
        ApplyNodeOperation((model, selected) => PathNodeOperations.DeleteNodes(model, selected, preserveShape));
    }

    #endregion

    /// <summary>
    /// This is true from Begin*Drag until commit or cancel.
    /// </summary>
    public bool IsNodeDragging => _nodeDragKind != NodeDragKind.None;

    [Reactive] public bool IsSelectedNodeSmooth { get; private set; }
    [Reactive] public bool IsSelectedNodeSymmetric { get; private set; }
    public PopupDialogViewModel ShapeEditNoticeDialog { get; } = new();

    /// <summary>
    /// These stay null until InitializeNodeEditing assigns them.
    /// </summary>
    public ReactiveCommand<Unit, Unit> NodeInsertCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> NodeDeleteCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> NodeJoinCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> NodeJoinWithSegmentCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> NodeBreakCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> NodeSegmentsToLinesCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> NodeSegmentsToCurvesCommand { get; private set; } = null!;
    public ReactiveCommand<PathNodeKind, Unit> NodeSetKindCommand { get; private set; } = null!;
    public ReactiveCommand<NodeAlignAxis, Unit> NodeAlignCommand { get; private set; } = null!;

    private void InitializeNodeEditing()
    {
        // Each command's availability follows a flag recomputed by RefreshNodeEditState. The two
        // join commands share CanJoinNodes and differ only in the argument passed to JoinNodes.
        NodeInsertCommand = ReactiveCommand.Create(InsertNodes, this.WhenAnyValue(x => x.CanInsertNodes));
        NodeDeleteCommand = ReactiveCommand.Create(() => DeleteNodes(), this.WhenAnyValue(x => x.CanDeleteNodes));
        NodeJoinCommand = ReactiveCommand.Create(() => JoinNodes(true), this.WhenAnyValue(x => x.CanJoinNodes));
        NodeJoinWithSegmentCommand = ReactiveCommand.Create(() => JoinNodes(false), this.WhenAnyValue(x => x.CanJoinNodes));
        NodeBreakCommand = ReactiveCommand.Create(BreakNodes, this.WhenAnyValue(x => x.CanBreakNodes));
        NodeSegmentsToLinesCommand = ReactiveCommand.Create(SegmentsToLines, this.WhenAnyValue(x => x.CanConvertSegments));
        NodeSegmentsToCurvesCommand = ReactiveCommand.Create(SegmentsToCurves, this.WhenAnyValue(x => x.CanConvertSegments));
        // Setting the node kind is enabled by any non-empty node selection.
        NodeSetKindCommand = ReactiveCommand.Create<PathNodeKind>(SetNodeKind, this.WhenAnyValue(x => x.HasNodeSelection));
        NodeAlignCommand = ReactiveCommand.Create<NodeAlignAxis>(AlignNodes, this.WhenAnyValue(x => x.CanAlignNodes));

        // WhenAnyValue emits the current value on subscription, so OnToolChangedForNodeEdit also
        // runs once at once with the current tool.
        this.WhenAnyValue(x => x.ActiveTool).Subscribe(OnToolChangedForNodeEdit);
        _layerManager.SelectionChanged += OnSelectionChangedForNodeEdit;
        // An offset change updates the running session in place and bumps the version without
        // restarting the session.
        this.WhenAnyValue(x => x.ContentOffsetX, x => x.ContentOffsetY)
            .Subscribe(_ =>
            {
                if (NodeEdit is not { } session) return;
                session.Offset = new Vector(ContentOffsetX, ContentOffsetY);
                BumpNodeEditVersion();
            });
        // Sets the starting value of CanEditNodes for the current selection.
        UpdateCanEditNodes();
    }

    /// <summary>O botão "Editar nós" da barra de ferramentas.</summary>
    public void BeginNodeEditing()
    {
        // If the tool is already active, the start is retried with a notice. Otherwise setting
        // ActiveTool starts it through OnToolChangedForNodeEdit.
        if (ActiveTool == SvgCanvasTool.EditNodes) TryBeginNodeEdit(notify: true);
        else ActiveTool = SvgCanvasTool.EditNodes;
    }

    private void OnToolChangedForNodeEdit(SvgCanvasTool tool)
    {
        IsNodeEditActive = tool == SvgCanvasTool.EditNodes;
        if (!IsNodeEditActive) EndNodeEdit();
        else TryBeginNodeEdit(notify: _layerManager.SelectedObjects.Count > 0);
    }

    private void OnSelectionChangedForNodeEdit()
    {
        UpdateCanEditNodes();
        // CanEditNodes is updated even while _rebindingNodeEdit suppresses the restart.
        if (_rebindingNodeEdit) return;
        // If the selection is still exactly the edited object, the session and its node selection
        // are kept.
        if (NodeEdit is { } session && _layerManager.SelectedObjects is { Count: 1 } sel && sel[0] == session.Object)
            return;

        EndNodeEdit();
        // The restart is silent: selection changes never show the notice.
        if (IsNodeEditActive && _layerManager.SelectedObjects.Count > 0)
            TryBeginNodeEdit(notify: false);
    }

    private void UpdateCanEditNodes()
    {
        CanEditNodes = GetNodeEditBlocker(_layerManager.SelectedObjects) == NodeEditBlocker.None;
    }
}
