using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI.Fody.Helpers;
using Svg;
using Svg.Transforms;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Camada de workspace sobre <see cref="SvgLayerManagerViewModel"/>: o documento no disco permanece
/// inalterado até salvar/aplicar (apenas o preview é atualizado).
/// </summary>
public partial class SvgWorkspaceEditorViewModel
{
    /// <summary>
    /// Usa o stroke-width declarado do desenho quando existir; senão cai
    /// para 0,1 mm (em unidades do conteúdo).
    /// </summary>
    private SvgUnit ResolveStrokeWidth(SvgElement element)
    {
        // A positive width counts only if stroke-width is declared on the element or an ancestor.
        // A default value with no declaration falls back.
        if (element.StrokeWidth.Value > 0f && HasDeclaredStrokeWidth(element))
            return element.StrokeWidth;

        var mmPerUserUnit = ComputeMmPerUserUnit(element);
        // The fallback is 0.1 mm in user units. With 0.5 mm per user unit it is 0.2 user units.
        return new SvgUnit(SvgUnitType.User, (float)(0.1 / mmPerUserUnit));
    }

    private static bool HasDeclaredStrokeWidth(SvgElement element)
    {
        // stroke-width inherits, so the walk goes up the parents until the root.
        for (var candidate = element; candidate != null; candidate = candidate.Parent)
        {
            if (candidate.ContainsAttribute("stroke-width"))
                return true;
        }

        return false;
    }

    private static bool SamePaint(SvgPaintServer? a, SvgPaintServer? b)
    {
        // This also covers both being null.
        if (ReferenceEquals(a, b))
            return true;

        // Null and None both mean no paint and count as equal to each other, but never as equal to
        // a real paint.
        var aNone = a == null || ReferenceEquals(a, SvgPaintServer.None);
        var bNone = b == null || ReferenceEquals(b, SvgPaintServer.None);
        if (aNone || bNone)
            return aNone && bNone;

        // Colours are compared by ARGB so separate instances of the same colour match. Any other
        // paint server matches only by reference.
        if (a is SvgColourServer ca && b is SvgColourServer cb)
            return ca.Colour.ToArgb() == cb.Colour.ToArgb();

        return false;
    }

    public void AlignSelection(SvgAlignEdge edge)
    {
        var items = GetAlignableSelectionBounds();
        if (items.Count == 0)
            return;

        // The reference is chosen by area, and ties go to the first item. The default is the whole
        // page, starting at the origin, in mm.
        var reference = SelectedAlignReference.Value switch
        {
            SvgAlignReference.LargestObject => items.MaxBy(t => t.Bounds.Width * t.Bounds.Height).Bounds,
            SvgAlignReference.SmallestObject => items.MinBy(t => t.Bounds.Width * t.Bounds.Height).Bounds,
            _ => new Rect(0d, 0d, CanvasWidthMm, CanvasHeightMm)
        };

        ApplyPerObjectDeltas(items.Select(t => (t.Object, Matrix.CreateTranslation(
            AlignDeltaX(edge, reference, t.Bounds),
            AlignDeltaY(edge, reference, t.Bounds))))
            .ToList());
    }

    /// <summary>Centraliza a seleção na página — batente horizontal e vertical juntos.</summary>
    private void CenterSelectionOnPage()
    {
        var items = GetAlignableSelectionBounds();
        if (items.Count == 0)
            return;

        var page = new Rect(0d, 0d, CanvasWidthMm, CanvasHeightMm);
        ApplyPerObjectDeltas(items.Select(t => (t.Object, Matrix.CreateTranslation(
            AlignDeltaX(SvgAlignEdge.CenterHorizontal, page, t.Bounds),
            AlignDeltaY(SvgAlignEdge.CenterVertical, page, t.Bounds))))
            .ToList());
    }

    /// <summary>
    /// Bounds (em mm) de cada objeto selecionado no documento atual — o que o usuário vê,
    /// de onde partem alinhamento, distribuição e o painel de posição.
    /// </summary>
    private List<(SvgWorkspaceObject Object, Rect Bounds)> GetAlignableSelectionBounds()
    {
        // Objects in hidden layers, hidden objects, locked objects and objects with no bounds are
        // left out. The bounds are shifted by the content offset into page coordinates.
        return _layerManager.SelectedObjects
            .Where(o => o.OwnerLayer.LayerParameters.IsVisible && o.IsVisible && !o.EffectiveIsLocked)
            .Select(o => (o, Bounds: _boundsProvider(o)))
            .Where(t => t.Bounds != null)
            .Select(t => (t.o, t.Bounds!.Value.Translate(new Vector(ContentOffsetX, ContentOffsetY))))
            .ToList();
    }

    /// <summary>
    /// Vertical edges yield no horizontal move.
    /// </summary>
    private static double AlignDeltaX(SvgAlignEdge edge, Rect reference, Rect bounds) => edge switch
    {
        SvgAlignEdge.Left => reference.Left - bounds.Left,
        SvgAlignEdge.CenterHorizontal => reference.Center.X - bounds.Center.X,
        SvgAlignEdge.Right => reference.Right - bounds.Right,
        _ => 0d
    };

    /// <summary>
    /// Horizontal edges yield no vertical move.
    /// </summary>
    private static double AlignDeltaY(SvgAlignEdge edge, Rect reference, Rect bounds) => edge switch
    {
        SvgAlignEdge.Top => reference.Top - bounds.Top,
        SvgAlignEdge.CenterVertical => reference.Center.Y - bounds.Center.Y,
        SvgAlignEdge.Bottom => reference.Bottom - bounds.Bottom,
        _ => 0d
    };

    /// <summary>
    /// Aplica um delta do conteúdo (a forma que o canvas mostra) a cada objeto selecionado como
    /// parent transform local no próprio elemento. Cada objeto registra seu antes/depois dentro
    /// da mesma operação de histórico.
    /// </summary>
    private void ApplyPerObjectDeltas(
        IReadOnlyList<(SvgWorkspaceObject Object, Matrix Move)> moves)
    {
        var svg = _layerManager.SelectedSvg;
        var formatter = svg?.Formatter;
        if (formatter?.SvgDoc == null)
            return;

        var rootToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        var entries = new List<TransformElementsOperation.Entry>();
        var affected = new List<SvgWorkspaceObject>();

        foreach (var (workspaceObject, move) in moves)
        {
            // O elemento está na forma de documento (root user units); `rootToMm` converte o
            // delta da seleção, trazido de volta das coordenadas de conteúdo.
            var contentMove = Matrix.CreateTranslation(ContentOffsetX, ContentOffsetY)
                              * move
                              * Matrix.CreateTranslation(-ContentOffsetX, -ContentOffsetY);

            // Identity moves are skipped so they add no history entry.
            if (SvgTransformCollectionFactory.IsIdentity(contentMove))
                continue;

            // This is captured before the call so the entry holds the prior transforms.
            var before = workspaceObject.Element.Transforms;
            if (!SvgObjectTransformService.ApplyDeltaMm(workspaceObject.Element, contentMove, rootToMm))
                continue;

            entries.Add(new TransformElementsOperation.Entry(
                workspaceObject.Element,
                before,
                workspaceObject.Element.Transforms));
            affected.Add(workspaceObject);
        }

        // Nothing is recorded or committed when no object changed.
        if (entries.Count == 0)
            return;

        _layerManager.RecordHistory(new TransformElementsOperation(entries));
        CommitGeometryMutation(svg!, affected);
    }

    private void OpenDistributeDialog()
    {
        // The canvas size is used only when no positive area is set yet, so an area the user typed
        // earlier is kept.
        if (DistributeDialog.AreaWidthMm <= 0d)
            DistributeDialog.AreaWidthMm = CanvasWidthMm;
        if (DistributeDialog.AreaHeightMm <= 0d)
            DistributeDialog.AreaHeightMm = CanvasHeightMm;
        DistributeDialog.Open();
    }

    /// <summary>
    /// Arranja cada camada elegível como um grupo, lado a lado em linhas, dentro da área
    /// informada, e avisa quando o arranjo não coube na chapa.
    /// Camadas ocultas/bloqueadas ou vazias ficam de fora.
    /// </summary>
    public void DistributeLayersForSheetUsage(double gapMm, double areaWidthMm, double areaHeightMm)
    {
        // A non-positive area does nothing.
        if (areaWidthMm <= 0d || areaHeightMm <= 0d)
            return;

        var contentToDoc = new Vector(ContentOffsetX, ContentOffsetY);
        // Layers are sorted by Order before filtering, and this sets their placement order in the
        // rows.
        var groups = _layerManager.Layers
            .OrderBy(l => l.Order)
            .Where(l => l.LayerParameters.IsVisible && !l.LayerParameters.IsLocked)
            .Select(layer => (Layer: layer, Objects: layer.Objects
                .Where(o => o.IsVisible && !o.EffectiveIsLocked)
                .ToList()))
            .Where(t => t.Objects.Count != 0)
            .Select(t =>
            {
                Rect? combined = null;
                foreach (var workspaceObject in t.Objects)
                {
                    var bounds = _boundsProvider(workspaceObject);
                    // Objects without bounds are ignored. A layer where none has bounds is dropped
                    // below.
                    if (bounds != null)
                        combined = combined?.Union(bounds.Value) ?? bounds.Value;
                }

                return (t.Layer, t.Objects,
                    Bounds: combined?.Translate(contentToDoc));
            })
            .Where(t => t.Bounds != null)
            .Select(t => (t.Layer, t.Objects, Bounds: t.Bounds!.Value))
            .ToList();

        if (groups.Count == 0)
            return;

        // Coordenadas relativas à origem da área, preservando o arranjo relativo de cada
        // camada e a área total do arranjo.
        double x = 0d;
        double y = 0d;
        double rowHeight = 0d;
        double maxRight = 0d;
        var moves = new List<(SvgWorkspaceObject Object, Matrix Move)>();

        foreach (var (layer, objects, bounds) in groups)
        {
            // Wrapping only when x > 0 keeps a layer wider than the area alone in its row instead
            // of opening empty rows; it then overflows and triggers the warning below.
            if (x > 0d && x + bounds.Width > areaWidthMm)
            {
                y += rowHeight + gapMm;
                x = 0d;
                rowHeight = 0d;
            }

            var localMove = new Vector(x - bounds.X, y - bounds.Y);
            // Layers already within MinFieldSizeMm of their slot are not moved, so no history
            // entry is recorded for them.
            if (Math.Abs(localMove.X) > MinFieldSizeMm || Math.Abs(localMove.Y) > MinFieldSizeMm)
            {
                var moveMatrix = Matrix.CreateTranslation(localMove.X, localMove.Y);
                foreach (var workspaceObject in objects)
                    moves.Add((workspaceObject, moveMatrix));
            }

            x += bounds.Width + gapMm;
            rowHeight = Math.Max(rowHeight, bounds.Height);
            // The trailing gap is subtracted. For widths 50 and 30 with gap 5, x ends at 90 but
            // maxRight is 85.
            maxRight = Math.Max(maxRight, x - gapMm);
        }

        var totalHeight = y + rowHeight;
        // All layers move in one history operation.
        ApplyPerObjectDeltas(moves);

        // The 0.01 mm tolerance keeps floating-point rounding from warning about an arrangement
        // that fits exactly.
        if (maxRight > areaWidthMm + 0.01 || totalHeight > areaHeightMm + 0.01)
        {
            DistributeOverflowDialog.Message =
                $"O arranjo ocupou {maxRight:0.#} x {totalHeight:0.#} mm, maior que a chapa " +
                $"({areaWidthMm:0.#} x {areaHeightMm:0.#} mm). Reduza a distância entre elementos, " +
                $"aumente a chapa ou ajuste manualmente o que não coube.";
            DistributeOverflowDialog.Open();
        }
    }

    public void MirrorSelection(SvgMirrorAxis axis)
    {
        // With no selection bounds there is nothing to mirror.
        if (SelectionBoundsCanvasMm is not { } bounds)
            return;

        var matrix = axis == SvgMirrorAxis.Horizontal
            ? Matrix.CreateScale(-1.0, 1.0)
            : Matrix.CreateScale(1.0, -1.0);

        // Mirroring happens about the selection centre, so the selection keeps its place on the
        // page.
        ApplyDeltaToSelection(AroundPoint(bounds.Center, matrix));
    }

    /// <summary>
    /// Restaura o parent transform original registrado em <see cref="SvgTransformBaseline"/>.
    /// Objetos já no estado original não são alterados.
    /// </summary>
    public void ResetSelectionTransforms()
    {
        var objects = _layerManager.SelectedObjects.ToList();
        var svg = _layerManager.SelectedSvg;
        if (objects.Count == 0 || svg?.Formatter?.SvgDoc == null)
            return;

        var entries = new List<TransformElementsOperation.Entry>();
        foreach (var workspaceObject in objects)
        {
            if (!SvgTransformBaseline.TryGetBaseline(workspaceObject.Element, out var baseline))
                continue;

            // Objects already at their baseline are skipped so undo does not record a no-op.
            if (SvgTransformBaseline.AreClose(
                    SvgElementGeometryBuilder.GetLocalMatrix(workspaceObject.Element.Transforms),
                    baseline))
            {
                continue;
            }

            var before = workspaceObject.Element.Transforms;
            var after = SvgTransformCollectionFactory.Build(baseline);

            entries.Add(new TransformElementsOperation.Entry(
                workspaceObject.Element,
                before,
                after));
            // The new transforms are assigned only after the entry has captured the previous ones.
            workspaceObject.Element.Transforms = after;
        }

        if (entries.Count == 0)
            return;

        _layerManager.RecordHistory(new TransformElementsOperation(entries));
        // All selected objects are committed, including the unchanged ones.
        CommitGeometryMutation(svg!, objects);
    }

    public void Undo() => ApplyHistoryStep(undo: true);

    public void Redo() => ApplyHistoryStep(undo: false);

    private void ApplyHistoryStep(bool undo)
    {
        // Undo and redo are ignored during a drag.
        if (IsDragging)
            return;

        var svg = _layerManager.SelectedSvg;
        var formatter = svg?.Formatter;
        var history = _layerManager.CurrentHistory;
        if (formatter?.SvgDoc == null || history == null)
            return;

        // O undo/redo refaz os objetos do estado — a seleção de nós em edição (recriada do zero)
        // é restaurada no elemento correspondente logo em seguida.
        var editedElement = NodeEdit?.Object.Element;
        var restored = undo ? history.Undo() : history.Redo();
        if (restored == null)
            return;

        // The document is marked unsaved even though only the in-memory state changed.
        formatter.IsSaved = false;
        _layerManager.RebuildLayers();
        RestoreNodeEditSelection(editedElement);
        svg!.QueueBackgroundDocumentSync(_layerManager.NotifyPreviewRefreshed);
        _layerManager.NotifyHistoryChanged();
    }

    private void RefreshHistoryFlags()
    {
        var history = _layerManager.CurrentHistory;
        // A missing history leaves both flags false.
        CanUndo = history?.CanUndo == true;
        CanRedo = history?.CanRedo == true;
    }

    #region Edição de nós (estado do editor)

    /// <summary>Sessão de edição de nós ativa (modo Edit Nodes) ou null.</summary>
    [Reactive]
    public SvgNodeEditSession? NodeEdit { get; private set; }

    /// <summary>
    /// Incrementado a cada mudança estrutural da sessão (entrar/sair, nós e handles movidos)
    /// — o canvas redesenha o overlay quando muda.
    /// </summary>
    [Reactive]
    public int NodeEditVersion { get; private set; }

    [Reactive]
    public bool IsNodeEditActive { get; private set; }

    /// <summary>
    /// Só objetos gerados pelo desenhador podem entrar em edição de nós: desenho importado
    /// mantém fidelidade total de path original.
    /// </summary>
    [Reactive]
    public bool CanEditNodes { get; private set; }

    [Reactive]
    public bool HasNodeSelection { get; private set; }

    [Reactive]
    public bool CanInsertNodes { get; private set; }

    [Reactive]
    public bool CanDeleteNodes { get; private set; }

    [Reactive]
    public bool CanJoinNodes { get; private set; }

    [Reactive]
    public bool CanBreakNodes { get; private set; }

    [Reactive]
    public bool CanConvertSegments { get; private set; }

    [Reactive]
    public bool CanAlignNodes { get; private set; }

    /// <summary>
    /// Indica que o(s) nó(s) selecionado(s) são todos cusp (ângulo) — alterna o modo exibido
    /// no painel de nós. False quando há nó smooth misturado ou nada selecionado.
    /// </summary>
    [Reactive]
    public bool IsSelectedNodeCusp { get; private set; }

    #endregion
}
