/*
 * Drives a panel of layers and objects for an SVG workspace. It builds a tree of layers and
 * objects from the selected SVG module's formatter, tracks a multi-object selection next to a
 * selected layer, and edits the SvgDocument directly to reorder, group, move, lock, hide, copy,
 * paste, tile and delete. Most edits follow the same path: change the document, mark the formatter
 * unsaved, call RebuildLayers to regenerate the tree, reselect the affected objects by matching
 * SvgElement references, then queue a background document sync whose callback raises
 * PreviewRefreshed. Undo history is kept per facade, and layer parameter edits are throttled
 * before being synced. Toolbar commands re-evaluate whether they can run only when
 * _toolbarStateChanged fires.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;
using GCodeCommon = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

public class SvgLayerManagerViewModel : ViewModelBase
{
    /// <summary>
    /// Backing field for SelectedLayer; the setter keeps the IsSelected flag of the layer it holds
    /// in step with it.
    /// </summary>
    private SvgWorkspaceLayer? _selectedLayer;
    /// <summary>
    /// Re-entrancy guard shared by the SelectedLayer setter and SetSelection. While it is true,
    /// SetSelection does not null SelectedLayer and the SelectedLayer setter does not clear the
    /// object selection, so each can call the other without undoing its work.
    /// </summary>
    private bool _isSyncingLayerSelection;
    /// <summary>
    /// True when the current object selection came from picking a whole layer through SelectLayer.
    /// SetSelection only keeps it true for a non-empty selection. MoveTargetObject reads it to send
    /// the move arrows to the layer instead of an object.
    /// </summary>
    private bool _selectionFromLayer;
    /// <summary>
    /// Id of the last picked layer or of the last selected object's layer. It outlives
    /// SelectedLayer becoming null, so RebuildLayers and TargetLayerForNewObjects can fall back on
    /// it. It is reset whenever SelectedSvg is assigned.
    /// </summary>
    private string? _activeLayerId;
    private SvgWorkspaceObject? _selectedObject;
    /// <summary>
    /// Ordered selection; its last item is what SelectedObject returns.
    /// </summary>
    private readonly List<SvgWorkspaceObject> _selectedObjects = new();
    private SvgModuleFacade? _selectedSvg;
    /// <summary>
    /// One undo history per facade. CurrentHistory replaces an entry whose Document no longer
    /// matches the facade's current SvgDoc instance.
    /// </summary>
    private readonly Dictionary<SvgModuleFacade, SvgWorkspaceHistory> _histories = new();
    /// <summary>
    /// Each pulse makes the move, renumber and move-to-layer commands recompute whether they can
    /// run.
    /// </summary>
    private readonly Subject<Unit> _toolbarStateChanged = new();
    /// <summary>
    /// Non-null only while the batched layer-order editor is open. It holds the same layer
    /// instances as Layers, in the order being proposed.
    /// </summary>
    private ObservableCollection<SvgWorkspaceLayer>? _layerOrderDraft;
    private SvgWorkspaceLayer? _reorderDraggingLayer;
    /// <summary>
    /// A paste without a live pointer is shifted by this amount times the clipboard's paste index
    /// on both axes; an index of 3 gives 6 mm right and 6 mm down.
    /// </summary>
    private const double PasteOffsetMm = 2d;

    /// <summary>
    /// RebuildLayers replaces this collection as a whole; otherwise only layer moves change it in
    /// place. HasLayers is re-raised from a Layers.Count subscription in the constructor.
    /// </summary>
    [Reactive] public ObservableCollection<SvgWorkspaceLayer> Layers { get; set; } = new();
    public bool HasLayers => Layers.Count > 0;

    public SvgWorkspaceLayer? SelectedLayer
    {
        get => _selectedLayer;
        set
        {
            // Assigning the current layer again returns early, so the toolbar is not notified and
            // the active layer id stays as it is.
            if (_selectedLayer == value) return;
            if (_selectedLayer != null)
            {
                _selectedLayer.IsSelected = false;
            }

            // The old layer is unflagged before the change is raised, so at no point are two
            // layers flagged as selected.
            this.RaiseAndSetIfChanged(ref _selectedLayer, value);
            if (_selectedLayer != null)
            {
                _selectedLayer.IsSelected = true;
                _activeLayerId = _selectedLayer.LayerParameters.Id;
                // Picking a layer clears the object selection; the flag keeps
                // SetSelection from resetting the layer selection again.
                if (!_isSyncingLayerSelection)
                {
                    _isSyncingLayerSelection = true;
                    try { ClearSelection(); }
                    finally { _isSyncingLayerSelection = false; }
                }
            }
            NotifyToolbarStateChanged();
        }
    }

    /// <summary>
    /// Selects the layer together with its direct objects (layer.Objects, not nested children),
    /// marked as selected via the layer. The guard stops the SelectedLayer setter from clearing
    /// those objects and stops SetSelection from nulling SelectedLayer. A null layer clears both
    /// the layer and the object selection, with fromLayer false.
    /// </summary>
    public void SelectLayer(SvgWorkspaceLayer? layer)
    {
        _isSyncingLayerSelection = true;
        try
        {
            SelectedLayer = layer;
            var allInLayer = layer?.Objects.ToList() ?? new List<SvgWorkspaceObject>();
            SetSelection(allInLayer, fromLayer: layer is not null);
        }
        finally { _isSyncingLayerSelection = false; }
    }
    /// <summary>
    /// Holds only the top-level objects of each layer; nested children appear only in
    /// AllObjectsRecursive.
    /// </summary>
    [Reactive] public ObservableCollection<SvgWorkspaceObject> AllObjects { get; set; } = new();

    // The panel tree shown by the "Elementos" tab: every layer followed by its
    // visible objects in tree order. Rebuilt by RefreshPanelRows().
    [Reactive] public ObservableCollection<object> PanelRows { get; private set; } = new();

    public void RefreshPanelRows()
    {
        // PanelRows is rebuilt as a new collection each time rather than edited in place. Layers
        // are always listed; objects only when ShowObjects is on and their layer is expanded. For
        // example, expanded layer A holding expanded group g (children x, y) and shape z yields A,
        // g, x, y, z.
        var rows = new List<object>();
        foreach (var layer in Layers)
        {
            rows.Add(layer);
            if (!ShowObjects || !layer.IsExpanded) continue;
            AppendVisibleObjects(layer.Objects, rows);
        }
        PanelRows = new ObservableCollection<object>(rows);
    }

    /// <summary>
    /// Depth-first, parent before children; a collapsed object's subtree is left out entirely.
    /// </summary>
    private static void AppendVisibleObjects(IEnumerable<SvgWorkspaceObject> objects, List<object> rows)
    {
        foreach (var item in objects)
        {
            rows.Add(item);
            if (!item.IsExpanded || item.Children.Count == 0) continue;
            AppendVisibleObjects(item.Children, rows);
        }
    }

    /// <summary>
    /// Lazy and re-enumerated on each use: every object of every layer, parents before children, in
    /// Layers order.
    /// </summary>
    public IEnumerable<SvgWorkspaceObject> AllObjectsRecursive =>
        Layers.SelectMany(l => FlattenObjects(l.Objects));

    /// <summary>
    /// Counts nested objects too, and is only updated by RebuildLayers.
    /// </summary>
    [Reactive] public int TotalObjectCount { get; private set; }

    /// <summary>
    /// Flat view of <paramref name="layer"/> in document order.
    /// </summary>
    public IReadOnlyList<SvgWorkspaceObject> FlattenLayerObjects(SvgWorkspaceLayer layer) =>
        FlattenObjects(layer.Objects).ToList();

    /// <summary>
    /// Recursive pre-order walk: each object is yielded before its children.
    /// </summary>
    private static IEnumerable<SvgWorkspaceObject> FlattenObjects(IEnumerable<SvgWorkspaceObject> objects)
    {
        foreach (var obj in objects)
        {
            yield return obj;
            foreach (var child in FlattenObjects(obj.Children)) yield return child;
        }
    }

    public SvgWorkspaceObject? SelectedObject
    {
        get => _selectedObject;
        // Assigning replaces the whole selection with this one object; null clears it.
        set => SelectOnly(value);
    }
    /// <summary>
    /// Exposes the live list, which SetSelection rewrites in place.
    /// </summary>
    public IReadOnlyList<SvgWorkspaceObject> SelectedObjects => _selectedObjects;

    public event Action? SelectionChanged;

    public void SelectOnly(SvgWorkspaceObject? obj)
    {
        SetSelection(obj is null ? Array.Empty<SvgWorkspaceObject>() : new[] { obj });
    }

    public void ToggleSelection(SvgWorkspaceObject obj)
    {
        // Removing keeps the others in order; adding appends obj, which makes it the new
        // SelectedObject.
        List<SvgWorkspaceObject> next = _selectedObjects.Contains(obj)
            ? _selectedObjects.Where(o => o != obj).ToList()
            : new List<SvgWorkspaceObject>(_selectedObjects) { obj };
        SetSelection(next);
    }

    /// <summary>
    /// Distinct keeps the first occurrence, so the caller's order survives.
    /// </summary>
    public void ReplaceSelection(IEnumerable<SvgWorkspaceObject> objs) => SetSelection(objs.Distinct().ToList());

    /// <summary>
    /// Objects already selected keep their places; new ones are appended, so the last new one
    /// becomes SelectedObject.
    /// </summary>
    public void AddToSelection(IEnumerable<SvgWorkspaceObject> objs) =>
        SetSelection(_selectedObjects.Concat(objs).Distinct().ToList());

    public void ClearSelection() => SetSelection(Array.Empty<SvgWorkspaceObject>());

    /// <summary>
    /// Every selection change goes through here. It unflags dropped objects, stores the new list,
    /// expands the ancestors of directly picked objects, marks the layer that owns the whole
    /// selection, updates SelectedObject, moves focus off the selected layer unless guarded, and
    /// then notifies the toolbar and SelectionChanged listeners.
    /// </summary>
    private void SetSelection(IReadOnlyList<SvgWorkspaceObject> newSelection, bool fromLayer = false)
    {
        // The same objects in the same order with the same origin means nothing changed, so no
        // event is raised. Order matters: [a, b] followed by [b, a] is a change.
        if (newSelection.Count == _selectedObjects.Count &&
            newSelection.SequenceEqual(_selectedObjects) && fromLayer == _selectionFromLayer)
            return;

        // Only objects missing from the new selection are unflagged; kept ones get their flags
        // rewritten in the loop below.
        foreach (var old in _selectedObjects)
        {
            if (!newSelection.Contains(old))
            {
                old.IsSelected = false;
                old.IsSelectedViaLayer = false;
            }
        }

        _selectedObjects.Clear();
        _selectedObjects.AddRange(newSelection);
        // An empty pick from a layer does not count as a layer selection.
        _selectionFromLayer = fromLayer && newSelection.Count > 0;

        bool expandedAncestors = false;
        foreach (var o in _selectedObjects)
        {
            o.IsSelected = true;
            o.IsSelectedViaLayer = fromLayer;
            // Selections from a layer do not expand anything, so picking a layer does not open its
            // tree.
            if (fromLayer) continue;

            // Opening the owner layer and every ancestor object puts the selected row into
            // PanelRows. The rows are rebuilt once after the loop, and only if something was
            // expanded.
            if (!o.OwnerLayer.IsExpanded)
            {
                o.OwnerLayer.IsExpanded = true;
                expandedAncestors = true;
            }

            for (var parent = o.ParentObject; parent is not null; parent = parent.ParentObject)
            {
                if (!parent.IsExpanded)
                {
                    parent.IsExpanded = true;
                    expandedAncestors = true;
                }
            }
        }

        if (expandedAncestors) RefreshPanelRows();

        // A layer is marked only when every selected object shares it; a selection spread over
        // layers A and B marks none.
        var ownerLayer = _selectedObjects.Count > 0 &&
                         _selectedObjects.Select(o => o.OwnerLayer).Distinct().Count() == 1
            ? _selectedObjects[0].OwnerLayer
            : null;
        foreach (var layer in Layers)
            layer.IsCurrentSelectionLayer = layer == ownerLayer;

        // SelectedObject follows the last item. For example, toggling c into [a, b] makes it c.
        // The property is raised by hand because its setter routes to SelectOnly.
        var lastObject = _selectedObjects.Count > 0 ? _selectedObjects[^1] : null;
        if (_selectedObject != lastObject)
        {
            _selectedObject = lastObject;
            this.RaisePropertyChanged(nameof(SelectedObject));
        }

        // A direct object pick moves focus off the layer: the object's layer becomes the active
        // one and SelectedLayer is cleared. Clearing the selection keeps the previous active layer
        // id.
        if (!_isSyncingLayerSelection)
        {
            if (lastObject is not null) _activeLayerId = lastObject.OwnerLayer.LayerParameters.Id;
            SelectedLayer = null;
        }

        NotifyToolbarStateChanged();
        SelectionChanged?.Invoke();
    }

    public SvgModuleFacade? SelectedSvg
    {
        get => _selectedSvg;
        set
        {
            // Pending layer edits are synced to the previous facade first, because RebuildLayers
            // re-wires the parameter watcher to the new one. There is no equality check, so
            // assigning the same facade still rebuilds the tree.
            FlushPendingLayerParameterChanges();
            _selectedSvg = value;
            _activeLayerId = null;
            this.RaisePropertyChanged(nameof(IsSvgOpen));
            // RebuildLayers tries to keep the layer that was selected by its Id; since
            // _activeLayerId was just cleared, it otherwise falls back to the first layer.
            RebuildLayers();
            HistoryChanged?.Invoke();
        }
    }

    public event Action? HistoryChanged;

    public SvgWorkspaceHistory? CurrentHistory
    {
        get
        {
            // Created on first use. When the facade's formatter now holds a different SvgDocument
            // instance, the old history is replaced with an empty one. Returns null without a
            // facade or document.
            var facade = SelectedSvg;
            var document = facade?.Formatter?.SvgDoc;
            if (facade is null || document is null) return null;
            if (!_histories.TryGetValue(facade, out var history) || !ReferenceEquals(history.Document, document))
                _histories[facade] = history = new SvgWorkspaceHistory(document);
            return history;
        }
    }

    public void ForgetHistory(SvgModuleFacade? facade)
    {
        // The next CurrentHistory access for this facade starts an empty history.
        if (facade is not null) _histories.Remove(facade);
    }

    public void RecordHistory(ISvgWorkspaceOperation operation)
    {
        // HistoryChanged fires even when there is no current history to record into.
        CurrentHistory?.Record(operation);
        HistoryChanged?.Invoke();
    }

    public void NotifyHistoryChanged() => HistoryChanged?.Invoke();

    public bool IsSvgOpen => SelectedSvg is not null;

    public event Action? PreviewRefreshed;

    public ReactiveCommand<LayerParameters, Unit> SwitchModeCommand { get; }
    public ReactiveCommand<LayerParameters, Unit> ToggleLayerVisibilityCommand { get; }
    public ReactiveCommand<SvgWorkspaceObject, Unit> ToggleObjectVisibilityCommand { get; }
    public ReactiveCommand<LayerParameters, Unit> ToggleLayerLockCommand { get; }
    public ReactiveCommand<SvgWorkspaceObject, Unit> ToggleObjectLockCommand { get; }
    public ReactiveCommand<SvgWorkspaceLayer, Unit> MoveLayerUpCommand { get; }
    public ReactiveCommand<SvgWorkspaceLayer, Unit> MoveLayerDownCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveSelectionUpCommand { get; }
    public ReactiveCommand<Unit, Unit> MoveSelectionDownCommand { get; }
    public ReactiveCommand<Unit, Unit> AddLayerCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteSelectedLayerCommand { get; }
    public ReactiveCommand<SvgWorkspaceLayer, Unit> MoveSelectionToLayerCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleLayerReorderCommand { get; }

    [Reactive] public bool ShowObjects { get; set; } = true;
    public ReactiveCommand<Unit, Unit> ToggleShowObjectsCommand { get; }
    public ReactiveCommand<Unit, Unit> RenumberLayersCommand { get; }

    public SvgLayerManagerViewModel(
        IScheduler? layerParameterSaveScheduler = null,
        TimeSpan? layerParameterSaveDelay = null)
    {
        // Edits are saved only after they stop for the delay, 500 ms by default; edits at 0, 200
        // and 400 ms flush once at about 900 ms. The scheduler and delay parameters let a caller
        // drive this timing.
        _layerParameterEdited
            .Throttle(layerParameterSaveDelay ?? DefaultLayerParameterSaveDelay, layerParameterSaveScheduler ?? RxApp.MainThreadScheduler)
            .Subscribe(_ => FlushPendingLayerParameterChanges());

        SwitchModeCommand = ReactiveCommand.Create<LayerParameters>(SwitchMode);
        ToggleLayerVisibilityCommand = ReactiveCommand.Create<LayerParameters>(ToggleLayerVisibility);
        ToggleObjectVisibilityCommand = ReactiveCommand.Create<SvgWorkspaceObject>(ToggleObjectVisibility);
        ToggleLayerLockCommand = ReactiveCommand.Create<LayerParameters>(ToggleLayerLock);
        ToggleObjectLockCommand = ReactiveCommand.Create<SvgWorkspaceObject>(ToggleObjectLock);
        MoveLayerUpCommand = ReactiveCommand.Create<SvgWorkspaceLayer>(layer => MoveLayer(layer, -1));
        MoveLayerDownCommand = ReactiveCommand.Create<SvgWorkspaceLayer>(layer => MoveLayer(layer, 1));
        // The move commands start disabled and only re-check after a _toolbarStateChanged pulse.
        MoveSelectionUpCommand = ReactiveCommand.Create(() => MoveSelection(-1), _toolbarStateChanged.Select(_ => CanMoveSelection(-1)).StartWith(false));
        MoveSelectionDownCommand = ReactiveCommand.Create(() => MoveSelection(1), _toolbarStateChanged.Select(_ => CanMoveSelection(1)).StartWith(false));
        AddLayerCommand = ReactiveCommand.Create(AddLayer);
        ToggleShowObjectsCommand = ReactiveCommand.Create(() => { ShowObjects = !ShowObjects; RefreshPanelRows(); });
        RenumberLayersCommand = ReactiveCommand.Create(
            RenumberLayers,
            _toolbarStateChanged.Select(_ => IsNumberingOutOfOrder()).StartWith(false));
        // Enabled only for an unlocked, empty layer when more than one layer exists. This is
        // re-evaluated only when SelectedLayer changes, and DeleteSelectedLayer checks the same
        // conditions again.
        DeleteSelectedLayerCommand = ReactiveCommand.Create(
            DeleteSelectedLayer,
            this.WhenAnyValue(x => x.SelectedLayer).Select(layer => layer is not null && layer.Objects.Count == 0 && Layers.Count > 1 && !layer.LayerParameters.IsLocked));
        MoveSelectionToLayerCommand = ReactiveCommand.Create<SvgWorkspaceLayer>(
            layer => MoveObjectsToLayer(SelectedObjects.ToList(), layer),
            _toolbarStateChanged.Select(_ => _selectedObjects.Count > 0).StartWith(false));
        // Re-evaluated when Layers is replaced, not when layers are added to the same collection.
        ToggleLayerReorderCommand = ReactiveCommand.Create(
            ToggleLayerReorder,
            this.WhenAnyValue(x => x.Layers).Select(layers => layers.Count > 1));
        // Each RebuildLayers replaces Layers, which closes any open reorder editor. Skip(1)
        // ignores the value emitted at subscription.
        this.WhenAnyValue(x => x.Layers).Skip(1).Subscribe(_ => EndLayerReorder());
        // Fires both when Layers is replaced and when its count changes.
        this.WhenAnyValue(x => x.Layers.Count).Subscribe(_ => this.RaisePropertyChanged(nameof(HasLayers)));
    }

    /// <summary>
    /// Reconstructs the visible ordered layer tree for the currently selected SVG module.
    /// </summary>
    public void RebuildLayers()
    {
        // Captured before Layers is replaced; the rebuilt layers are looked up again by this Id.
        var previouslySelectedId = SelectedLayer?.LayerParameters.Id ?? _activeLayerId;
        Layers = SelectedSvg?.Formatter is null
            ? new ObservableCollection<SvgWorkspaceLayer>()
            : new ObservableCollection<SvgWorkspaceLayer>(SvgWorkspaceTreeBuilder.Build(SelectedSvg.Formatter));
        // Re-wires the parameter watcher to the new LayerParameters before anything else can edit
        // them.
        WatchLayerParameters();
        // Whenever layers exist, a layer ends up selected after a rebuild. Callers that then call
        // ReplaceSelection move focus back to objects.
        SelectedLayer = Layers.FirstOrDefault(l => l.LayerParameters.Id == previouslySelectedId) ?? Layers.FirstOrDefault();
        AllObjects = new ObservableCollection<SvgWorkspaceObject>(Layers.SelectMany(l => l.Objects));
        TotalObjectCount = AllObjectsRecursive.Count();
        RefreshPanelRows();
        // Cleared directly instead of through SetSelection, so the flags on discarded objects are
        // not touched. Callers reselect by element reference afterwards, and the SelectionChanged
        // below reports the empty state.
        _selectedObjects.Clear();
        _selectionFromLayer = false;
        _selectedObject = null;
        this.RaisePropertyChanged(nameof(SelectedObject));
        NotifyToolbarStateChanged();
        SelectionChanged?.Invoke();
    }
    public void NotifyPreviewRefreshed() => PreviewRefreshed?.Invoke();

    /// <summary>
    /// Refreshes layer color swatches after bulk color changes and the preview update.
    /// </summary>
    public void RefreshLayerColors()
    {
        foreach (var l in Layers)
        {
            l.RefreshSwatch();
        }
        NotifyPreviewRefreshed();
    }

    /// <summary>
    /// Persist per-layer parameters edited from the Propriedades tab.
    /// </summary>
    public static readonly TimeSpan DefaultLayerParameterSaveDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Only changes to these LayerParameters properties mark the facade for saving. Other changes,
    /// such as IsVisible, IsLocked or DisplayNumber, are ignored by the watcher.
    /// </summary>
    private static readonly HashSet<string> PersistedLayerProperties = new()
    {
        nameof(LayerParameters.Name),
        nameof(LayerParameters.Mode),
        nameof(LayerParameters.Potency),
        nameof(LayerParameters.Velocity),
        nameof(LayerParameters.Passes),
        nameof(LayerParameters.FillingType),
        nameof(LayerParameters.FillingResolution),
        nameof(LayerParameters.FillingLineSpacingMm),
        nameof(LayerParameters.Threshold),
        nameof(LayerParameters.FillAngleDeg),
        nameof(LayerParameters.CrossHatchEnabled),
        nameof(LayerParameters.FillAngle2Deg),
        nameof(LayerParameters.ImageFilter),
        nameof(LayerParameters.ImageBrightness),
        nameof(LayerParameters.ImageContrast),
        nameof(LayerParameters.ImageDetail),
        nameof(LayerParameters.ImageInvert),
    };

    /// <summary>
    /// Feeds the throttle set up in the constructor.
    /// </summary>
    private readonly Subject<Unit> _layerParameterEdited = new();
    /// <summary>
    /// A set, so many edits to one facade lead to a single sync per flush.
    /// </summary>
    private readonly HashSet<SvgModuleFacade> _facadesWithPendingLayerSave = new();
    private CompositeDisposable _layerParameterWatch = new();

    public void FlushPendingLayerParameterChanges()
    {
        // Also called directly when SelectedSvg changes, so edits are not lost by switching
        // modules before the throttle fires.
        if (_facadesWithPendingLayerSave.Count == 0) return;

        // Copied and cleared before syncing, so the set is never modified while it is being
        // enumerated.
        var pending = _facadesWithPendingLayerSave.ToArray();
        _facadesWithPendingLayerSave.Clear();
        foreach (var facade in pending)
            facade.SyncUnsyncedChanges();
    }

    private void WatchLayerParameters()
    {
        // Detaches every handler from the previous wiring before adding new ones.
        _layerParameterWatch.Dispose();
        _layerParameterWatch = new CompositeDisposable();

        var facade = SelectedSvg;
        if (facade is null) return;

        // Distinct gives a LayerParameters shared by several layers one handler. Each handler
        // captures the facade selected at wiring time.
        foreach (var layer in Layers.Select(l => l.LayerParameters).Distinct())
        {
            PropertyChangedEventHandler handler = (_, e) =>
            {
                // Null property names and names outside PersistedLayerProperties are ignored.
                if (e.PropertyName is not { } name || !PersistedLayerProperties.Contains(name)) return;

                facade.MarkLayerParametersChanged();
                _facadesWithPendingLayerSave.Add(facade);
                _layerParameterEdited.OnNext(Unit.Default);
            };

            layer.PropertyChanged += handler;
            // Stored in the composite, so the next WatchLayerParameters call unsubscribes it.
            _layerParameterWatch.Add(System.Reactive.Disposables.Disposable.Create(() => layer.PropertyChanged -= handler));
        }
    }

    private void SwitchMode(LayerParameters layer)
    {
        // Cycles Corte to Preenchimento to Contorno and back to Corte; None enters the cycle at
        // Corte. Any other mode is left unchanged.
        if (!new Dictionary<GCodeCommon.GcodeMode, GCodeCommon.GcodeMode>
            {
                { GCodeCommon.GcodeMode.Corte, GCodeCommon.GcodeMode.Preenchimento },
                { GCodeCommon.GcodeMode.Preenchimento, GCodeCommon.GcodeMode.Contorno },
                { GCodeCommon.GcodeMode.Contorno, GCodeCommon.GcodeMode.Corte },
                { GCodeCommon.GcodeMode.None, GCodeCommon.GcodeMode.Corte },
            }.TryGetValue(layer.Mode, out var newMode)) return;

        // Mode is set even without a formatter. Mode is a persisted property, so on a watched
        // layer this also schedules a parameter save.
        layer.Mode = newMode;
        var formatter = SelectedSvg?.Formatter;
        if (formatter is null)
        {
            return;
        }

        formatter.IsSaved = false;
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    private void ToggleLayerVisibility(LayerParameters layer)
    {
        if (layer is null || SelectedSvg is null) return;

        // Hiding a layer drops its objects, matched by layer Id, from the selection. The preview
        // is refreshed at once rather than through a background sync, and the formatter is not
        // marked unsaved.
        layer.IsVisible = !layer.IsVisible;
        if (!layer.IsVisible && _selectedObjects.Any(o => o.OwnerLayer.LayerParameters.Id == layer.Id))
        {
            ReplaceSelection(_selectedObjects.Where(o => o.OwnerLayer.LayerParameters.Id != layer.Id).ToList());
        }
        SelectedSvg.RefreshPreviewSvgFile();
        PreviewRefreshed?.Invoke();
    }
    private void ToggleObjectVisibility(SvgWorkspaceObject obj)
    {
        if (obj is null || SelectedSvg?.Formatter is null) return;

        // The hidden state is written to the SVG element as well as to the model.
        var makeVisible = !obj.IsVisible;
        SvgFormatterHelpers.SetElementHidden(obj.Element, !makeVisible);
        obj.IsVisible = makeVisible;

        // Hiding an object drops it and any selected descendants of it from the selection.
        if (!makeVisible && _selectedObjects.Any(o => ReferenceEquals(o, obj) || IsAncestorOf(obj.Element, o.Element)))
        {
            ReplaceSelection(_selectedObjects.Where(o => !ReferenceEquals(o, obj) && !IsAncestorOf(obj.Element, o.Element)).ToList());
        }

        SelectedSvg.Formatter.IsSaved = false;
        SelectedSvg.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }
    private void ToggleLayerLock(LayerParameters layer)
    {
        if (layer is null || SelectedSvg?.Formatter is null) return;

        // Locking only sets the layer flag. Unlocking also clears the individual lock of every
        // object in the layer, nested ones included, matched by reference to this LayerParameters,
        // so the layer comes back fully editable.
        layer.IsLocked = !layer.IsLocked;
        if (!layer.IsLocked)
        {
            foreach (var obj in AllObjectsRecursive.Where(o => ReferenceEquals(o.OwnerLayer.LayerParameters, layer)))
            {
                obj.IsLocked = false;
                SvgFormatterHelpers.SetElementLocked(obj.Element, false);
            }
        }

        SelectedSvg.Formatter.IsSaved = false;
        SelectedSvg.QueueBackgroundDocumentSync();
        NotifySelectionRelevantStateChanged();
    }

    private void ToggleObjectLock(SvgWorkspaceObject obj)
    {
        if (obj is null || SelectedSvg?.Formatter is null) return;

        // Decides by EffectiveIsLocked, so an object locked only through its layer is unlocked
        // through UnlockObject's layer rule.
        if (obj.EffectiveIsLocked) UnlockObject(obj);
        else LockObject(obj);

        SelectedSvg.Formatter.IsSaved = false;
        SelectedSvg.QueueBackgroundDocumentSync();
        NotifySelectionRelevantStateChanged();
    }

    /// <summary>
    /// Lock/unlock a whole selection at once. When any object is unlocked,
    /// every object gets locked; otherwise all of them are unlocked, following
    /// the per-object rules.
    /// </summary>
    public void ToggleObjectsLock(IReadOnlyList<SvgWorkspaceObject> objects)
    {
        if (SelectedSvg?.Formatter is null || objects.Count == 0) return;

        // One unlocked object among three locked ones locks all four. When all are effectively
        // locked, each is unlocked, and the first object in a locked layer dissolves the layer
        // lock, so the later ones only lose their own lock.
        var lockAll = objects.Any(o => !o.EffectiveIsLocked);
        foreach (var obj in objects)
        {
            if (lockAll) LockObject(obj);
            else UnlockObject(obj);
        }

        SelectedSvg.Formatter.IsSaved = false;
        SelectedSvg.QueueBackgroundDocumentSync();
        NotifySelectionRelevantStateChanged();
    }

    private static void LockObject(SvgWorkspaceObject obj)
    {
        // Already locked individually: skips writing the lock to the element again.
        if (obj.IsLocked) return;
        obj.IsLocked = true;
        SvgFormatterHelpers.SetElementLocked(obj.Element, true);
    }

    private void UnlockObject(SvgWorkspaceObject obj)
    {
        // An object locked by inheriting its layer's lock: unlocking it unlocks
        // the whole layer, keeping the other objects locked one by one.
        if (obj.OwnerLayer.LayerParameters.IsLocked)
        {
            foreach (var sibling in FlattenLayerObjects(obj.OwnerLayer))
            {
                if (!ReferenceEquals(sibling, obj)) LockObject(sibling);
            }
            // The layer flag is cleared only after the siblings are locked. With a, b and c locked
            // through their layer, unlocking b leaves a and c locked one by one and b free.
            obj.OwnerLayer.LayerParameters.IsLocked = false;
        }

        obj.IsLocked = false;
        SvgFormatterHelpers.SetElementLocked(obj.Element, false);
    }

    /// <summary>
    /// Locking changes how selected objects behave: notify when there is a selection.
    /// </summary>
    private void NotifySelectionRelevantStateChanged()
    {
        if (_selectedObjects.Count > 0)
            SelectionChanged?.Invoke();
    }

    private void ReorderLayerToIndex(SvgWorkspaceLayer layer, int targetIndex)
    {
        // Selects the layer and commits only when something actually moved.
        if (!MoveLayerInDocument(layer, targetIndex)) return;

        SelectedLayer = layer;
        CommitLayerOrderChange();
    }

    /// <summary>
    /// Moves a layer group in the document to <paramref name="targetIndex"/>.
    /// Shared by single-layer moves and by the batched reorder editor, so both
    /// honor the same adjacent-swap rule. Returns false when nothing moved.
    /// </summary>
    private bool MoveLayerInDocument(SvgWorkspaceLayer layer, int targetIndex)
    {
        if (SelectedSvg?.Formatter?.SvgDoc is not { } document) return false;
        var currentIndex = Layers.IndexOf(layer);
        // Out-of-range targets, unknown layers and no-op moves return false without touching the
        // document.
        if (currentIndex < 0 || targetIndex < 0 || targetIndex >= Layers.Count || currentIndex == targetIndex)
            return false;

        // Walks one step at a time with adjacent swaps. Moving index 0 to 2 in [A, B, C] swaps A
        // with B, then A with C, giving [B, C, A] in both the document and Layers.
        var direction = targetIndex > currentIndex ? 1 : -1;
        for (var i = currentIndex; i != targetIndex; i += direction)
        {
            var neighbor = Layers[i + direction];
            // The swap acts on the document root's children, so it exchanges the layer groups'
            // positions there.
            SwapChildren(document.Children, Layers[i].GroupElement, neighbor.GroupElement);
            Layers.Move(i, i + direction);
        }

        return true;
    }

    private void CommitLayerOrderChange()
    {
        // Callers reach this only after MoveLayerInDocument returned true, which has already
        // checked SelectedSvg and its document.
        SelectedSvg!.Formatter.IsSaved = false;
        SelectedSvg.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
        RefreshPanelRows();
        NotifyToolbarStateChanged();
    }

    /// <summary>True while the batched layer-order editor is open.</summary>
    public bool IsReorderingLayers => _layerOrderDraft is not null;

    /// <summary>
    /// Layer order shown while editing: the draft when reordering, otherwise empty.
    /// </summary>
    public IReadOnlyList<SvgWorkspaceLayer> ReorderDraftLayers =>
        (IReadOnlyList<SvgWorkspaceLayer>?)_layerOrderDraft ?? Array.Empty<SvgWorkspaceLayer>();

    /// <summary>Draft index of <paramref name="layer"/>, or -1 outside the editor.</summary>
    public int DraftIndexOf(SvgWorkspaceLayer layer) => _layerOrderDraft?.IndexOf(layer) ?? -1;

    public string ReorderToggleTooltip => IsReorderingLayers
        ? "Aplicar a nova ordem das camadas (Esc descarta)"
        : "Reordenar camadas (arraste os círculos)";

    public void ToggleLayerReorder()
    {
        // The same toggle opens the editor or applies it.
        if (IsReorderingLayers) ApplyLayerReorder();
        else BeginLayerReorder();
    }

    public void BeginLayerReorder()
    {
        // Opening the editor needs at least two layers and does nothing if it is already open.
        if (IsReorderingLayers || Layers.Count < 2) return;
        // A copy of the list, so dragging changes neither Layers nor the document until the order
        // is applied.
        _layerOrderDraft = new ObservableCollection<SvgWorkspaceLayer>(Layers);
        NotifyLayerReorderModeChanged();
    }

    /// <summary>
    /// Live feedback while dragging: only the draft moves, the document does
    /// not, so the preview and the layer panel keep their order mid-drag.
    /// </summary>
    public void MoveDraftLayer(SvgWorkspaceLayer layer, int targetIndex)
    {
        if (_layerOrderDraft is not { } draft) return;
        var current = draft.IndexOf(layer);
        // Moves outside the draft's range, and layers not in the draft, are ignored.
        if (current < 0 || targetIndex < 0 || targetIndex >= draft.Count || current == targetIndex) return;
        // ObservableCollection.Move, so bound views see a move rather than a remove and an add.
        draft.Move(current, targetIndex);
    }

    public SvgWorkspaceLayer? ReorderDraggingLayer
    {
        get => _reorderDraggingLayer;
        private set => this.RaiseAndSetIfChanged(ref _reorderDraggingLayer, value);
    }

    public void BeginLayerDrag(SvgWorkspaceLayer layer)
    {
        // Dragging is only possible for layers in an open draft.
        if (_layerOrderDraft is null || !_layerOrderDraft.Contains(layer)) return;

        // Ends any earlier drag first, so at most one layer is flagged as dragging.
        EndLayerDrag();
        layer.IsReorderDragging = true;
        ReorderDraggingLayer = layer;
    }

    public void EndLayerDrag()
    {
        if (_reorderDraggingLayer is not null) _reorderDraggingLayer.IsReorderDragging = false;
        ReorderDraggingLayer = null;
    }

    /// <summary>
    /// Drops the draft without touching the document.
    /// </summary>
    public void CancelLayerReorder() => EndLayerReorder();

    /// <summary>
    /// Writes the whole draft order into the document, moving each layer to
    /// its draft index, then commits the change. A draft that no longer
    /// matches the current layers is discarded.
    /// </summary>
    public void ApplyLayerReorder()
    {
        if (_layerOrderDraft is not { } draft) return;
        // The draft is copied before EndLayerReorder clears it.
        var targetOrder = draft.ToList();

        EndLayerReorder();
        // The draft is applied only if it holds exactly the current layers.
        if (SelectedSvg?.Formatter?.SvgDoc is null ||
            targetOrder.Count != Layers.Count || targetOrder.Except(Layers).Any())
            return;

        var selectedLayer = SelectedLayer;
        var changed = false;
        // Places each draft layer at its index, left to right. With Layers [A, B, C] and draft [C,
        // A, B], step 0 moves C from 2 to 0, giving [C, A, B]; steps 1 and 2 find A and B already
        // in place.
        for (var i = 0; i < targetOrder.Count; i++)
        {
            changed |= MoveLayerInDocument(targetOrder[i], i);
        }

        // When the draft equals the current order, nothing is committed or marked unsaved.
        if (!changed) return;

        if (selectedLayer is not null && !ReferenceEquals(SelectedLayer, selectedLayer))
            SelectedLayer = selectedLayer;

        CommitLayerOrderChange();
    }

    private void EndLayerReorder()
    {
        // Does nothing when the editor is closed; otherwise stops any drag before dropping the
        // draft.
        if (_layerOrderDraft is null) return;
        EndLayerDrag();
        _layerOrderDraft = null;
        NotifyLayerReorderModeChanged();
    }

    private void NotifyLayerReorderModeChanged()
    {
        this.RaisePropertyChanged(nameof(IsReorderingLayers));
        this.RaisePropertyChanged(nameof(ReorderDraftLayers));
        this.RaisePropertyChanged(nameof(ReorderToggleTooltip));
    }

    /// <summary>
    /// True when any layer's DisplayNumber differs from its 1-based position; for example, numbers
    /// [1, 3, 2] give true.
    /// </summary>
    private bool IsNumberingOutOfOrder() => Layers.Where((layer, index) => layer.LayerParameters.DisplayNumber != index + 1).Any();

    /// <summary>
    /// Renumbers the layers sequentially (1, 2, 3...) in their current visual order.
    /// </summary>
    private void RenumberLayers()
    {
        // Needs a loaded document, because changed numbers are written back to the layer groups.
        var formatter = SelectedSvg?.Formatter;
        if (formatter?.SvgDoc is null) return;

        var changed = false;
        for (var i = 0; i < Layers.Count; i++)
        {
            var layer = Layers[i];
            var expected = i + 1;
            // Only mismatched layers are rewritten, and Order follows DisplayNumber. For [2, 1,
            // 3], the first two layers are rewritten and the third is left alone.
            if (layer.LayerParameters.DisplayNumber != expected)
            {
                layer.LayerParameters.DisplayNumber = expected;
                layer.Order = expected;
                formatter.WriteLayerParameters(layer.GroupElement, layer.LayerParameters);
                changed = true;
            }
        }

        if (!changed) return;

        formatter.IsSaved = false;
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
        NotifyToolbarStateChanged();
    }

    private void NotifyToolbarStateChanged() => _toolbarStateChanged.OnNext(Unit.Default);

    private void MoveLayer(SvgWorkspaceLayer layer, int delta)
    {
        // Targets outside the list, such as moving the first layer up, are ignored.
        var targetIndex = Layers.IndexOf(layer) + delta;
        if (targetIndex < 0 || targetIndex >= Layers.Count) return;

        ReorderLayerToIndex(layer, targetIndex);
    }

    /// <summary>
    /// The single object the toolbar's move arrows act on. Null when there is
    /// no single object selection, or the selection came from the Camadas
    /// list — that one owns its object's whole layer, so the arrows must
    /// reorder the layer there.
    /// </summary>
    private SvgWorkspaceObject? MoveTargetObject =>
        _selectionFromLayer || _selectedObjects.Count != 1 ? null : _selectedObjects[0];

    private bool CanMoveSelection(int delta)
    {
        // A single directly picked object moves among its siblings. Several directly picked
        // objects disable the arrows. Otherwise the arrows move the selected layer when the target
        // index is in range.
        if (MoveTargetObject is { } target) return CanMoveObject(target, delta);
        if (!_selectionFromLayer && _selectedObjects.Count > 0) return false;
        return SelectedLayer is not null && IsIndexInRange(Layers.IndexOf(SelectedLayer) + delta, Layers.Count);
    }

    private void MoveSelection(int delta)
    {
        if (MoveTargetObject is { } target)
        {
            MoveObject(target, delta);
            return;
        }

        if (!_selectionFromLayer && _selectedObjects.Count > 0) return;
        if (SelectedLayer is not null) MoveLayer(SelectedLayer, delta);
    }

    private bool CanMoveObject(SvgWorkspaceObject obj, int delta)
    {
        // Only visual siblings count. An object that is the first visual child cannot move up even
        // when a metadata element comes before it. A null parent group gives an empty list, which
        // returns false.
        var parent = VisualSiblings(obj.ParentGroup);
        var index = parent.IndexOf(obj.Element);
        return index >= 0 && IsIndexInRange(index + delta, parent.Count);
    }

    private void MoveObject(SvgWorkspaceObject obj, int delta)
    {
        var formatter = SelectedSvg?.Formatter;
        var parent = obj.ParentGroup;
        // Needs both a loaded document and a parent group.
        if (formatter?.SvgDoc is null || parent is null) return;

        var siblings = VisualSiblings(parent);
        var currentIndex = siblings.IndexOf(obj.Element);
        var targetIndex = currentIndex + delta;
        if (currentIndex < 0 || !IsIndexInRange(targetIndex, siblings.Count)) return;

        // Swaps with the neighbouring visual sibling inside the full Children collection, so
        // non-visual elements between them keep their positions.
        SwapChildren(parent.Children, obj.Element, siblings[targetIndex]);

        var element = obj.Element;
        formatter.IsSaved = false;
        RebuildLayers();
        // Looked up by element, because RebuildLayers replaced the object models.
        SelectedObject = AllObjectsRecursive.FirstOrDefault(o => o.Element == element);
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    /// <summary>
    /// The elements an object's move buttons reorder over. Metadata elements stay out.
    /// </summary>
    private static List<SvgElement> VisualSiblings(SvgGroup? parent) =>
        parent?.Children.OfType<SvgVisualElement>().Cast<SvgElement>().ToList() ?? new List<SvgElement>();

    /// <summary>
    /// True when index lies in [0, count).
    /// </summary>
    private static bool IsIndexInRange(int index, int count) => index >= 0 && index < count;

    /// <summary>
    /// Drag-and-drop: reparents the object and places it at a visual index spanning the target's
    /// objects + sub-groups (see <see cref="SvgWorkspaceTreeBuilder"/>). Transforms are compensated
    /// so the object keeps its on-screen position across the different ancestor chains.
    /// </summary>
    public void MoveObjectToPosition(SvgWorkspaceObject obj, SvgGroup targetParent, int visualIndex) =>
        MoveObjectsToPosition(new[] { obj }, targetParent, visualIndex);

    /// <summary>
    /// Drag-and-drop of a whole selection, inserted so the objects keep the
    /// order they appear in at the drop indicator.
    /// </summary>
    public void MoveObjectsToPosition(IReadOnlyList<SvgWorkspaceObject> objects, SvgGroup targetParent, int visualIndex)
    {
        // Does nothing without a document or with an empty list.
        if (SelectedSvg?.Formatter?.SvgDoc is null || objects.Count == 0) return;

        // A selected group's descendants go along with the group.
        var movable = WithoutRedundantDescendants(objects)
            .Where(o => o.Element != targetParent && !IsAncestorOf(o.Element, targetParent))
            .ToList();
        if (movable.Count == 0) return;

        var moved = new List<SvgElement>();
        var index = visualIndex;
        foreach (var obj in movable)
        {
            var element = obj.Element;
            var currentParent = element.Parent as SvgGroup;
            var sameParent = currentParent == targetParent;

            // Re-read on every pass, because earlier moves change the target's children.
            var siblings = VisualSiblings(targetParent);
            // Clamped to the visual range; with 3 visual siblings, a drop index of 10 inserts at
            // 3, which is the end.
            int insert = Math.Clamp(index, 0, siblings.Count);

            if (sameParent)
            {
                var ownIndex = siblings.IndexOf(element);
                if (ownIndex >= 0)
                {
                    // An element dropped on its own slot (where it is, or right
                    // behind it) stays put, without a remove + re-insert.
                    if (insert == ownIndex || insert == ownIndex + 1)
                    {
                        index = ownIndex + 1;
                        continue;
                    }

                    // Siblings [a, b, c] with a dropped at index 3: ownIndex 0 is less than 3, so
                    // insert becomes 2. After removal the siblings are [b, c], 2 is past the end,
                    // and a is appended, giving [b, c, a].
                    if (ownIndex < insert) insert--; // removing shifts the rest down
                }
            }
            else
            {
                // A cross-parent move recomputes the transforms against the target's accumulated
                // matrix before the element is detached.
                element.Transforms = SvgLayerReparentService.ComputeCompensatedTransforms(
                        element,
                        SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(targetParent));
            }

            currentParent?.Children.Remove(element);

            // Maps the visual index to a position in the full Children collection by inserting
            // before the visual sibling there, so non-visual children keep their place.
            var updatedSiblings = VisualSiblings(targetParent);
            if (insert >= updatedSiblings.Count)
                targetParent.Children.Add(element);
            else
                targetParent.Children.Insert(targetParent.Children.IndexOf(updatedSiblings[insert]), element);

            moved.Add(element);

            // Insert the next object right behind this one to keep the group's order.
            index = insert + 1;
        }

        // Empty when every object was dropped on its own slot; nothing is rebuilt or marked
        // unsaved.
        if (moved.Count == 0) return;

        SelectedSvg.Formatter.IsSaved = false;
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => moved.Contains(o.Element)));
        SelectedSvg.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    /// <summary>
    /// Takes the selection to the back of its parent, one history entry for the lot.
    /// </summary>
    public void SendToBack(IReadOnlyList<SvgWorkspaceObject> objects) => ReorderToEdge(objects, toBack: true);

    /// <summary>
    /// Takes the selection to the front of its parent, one history entry.
    /// </summary>
    public void BringToFront(IReadOnlyList<SvgWorkspaceObject> objects) => ReorderToEdge(objects, toBack: false);

    /// <summary>
    /// Takes every unlocked object of the selection to one edge of its
    /// parent's children, keeping their relative order. One history entry
    /// covers the whole batch.
    /// </summary>
    private void ReorderToEdge(IReadOnlyList<SvgWorkspaceObject> objects, bool toBack)
    {
        if (SelectedSvg?.Formatter?.SvgDoc is null || objects.Count == 0) return;
        // Locked objects are left in place.
        objects = objects.Where(o => !o.EffectiveIsLocked).ToList();
        if (objects.Count == 0) return;

        var entries = new List<ReorderToEdgeOperation.Entry>();
        // Each parent group is handled separately, and objects without a parent group are skipped.
        foreach (var parentGroup in objects.GroupBy(o => o.ParentGroup))
        {
            var parent = parentGroup.Key;
            if (parent is null) continue;

            // Indices are positions in the full Children collection, so non-visual children count.
            var ordered = parentGroup
                .Select(o => (Element: o.Element, Index: parent.Children.IndexOf(o.Element)))
                .Where(t => t.Index >= 0)
                .OrderBy(t => t.Index);

            // Children at indices 1 and 4 are listed as [1, 4] for the front and as [4, 1] for the
            // back.
            foreach (var item in toBack ? ordered.Reverse() : ordered)
            {
                entries.Add(new ReorderToEdgeOperation.Entry(parent, item.Element, item.Index));
            }
        }
        if (entries.Count == 0) return;

        var operation = new ReorderToEdgeOperation(entries, toBack);
        // The change is applied here by Redo and then recorded, giving one history entry for the
        // whole batch.
        operation.Redo();
        RecordHistory(operation);

        var moved = entries.Select(e => e.Element).ToList();
        SelectedSvg.Formatter.IsSaved = false;
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => moved.Contains(o.Element)));
        SelectedSvg.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    public void ReorderLayer(SvgWorkspaceLayer draggedLayer, SvgWorkspaceLayer targetLayer)
    {
        var targetIndex = Layers.IndexOf(targetLayer);
        // The dragged layer takes the target's current index; an unknown target is ignored.
        if (targetIndex >= 0) ReorderLayerToIndex(draggedLayer, targetIndex);
    }

    private void AddLayer()
    {
        var formatter = SelectedSvg?.Formatter;
        if (formatter?.SvgDoc is null) return;

        // Compared case-insensitively, so an existing name that differs only in case still counts
        // as taken.
        var existingNames = new HashSet<string>(
            formatter.LayerParameters.Select(l => l.Name),
            StringComparer.OrdinalIgnoreCase);

        var index = 1;
        // Picks the smallest n whose id layer{n} and name Camada n are both free; with layer1 and
        // layer2 present, the new layer is layer3.
        while (formatter.SvgDoc.GetElementById($"layer{index}") is not null || existingNames.Contains($"Camada {index}"))
        {
            index++;
        }

        var group = new SvgGroup
        {
            ID = $"layer{index}",
        };
        SvgFormatterHelpers.SetAttributeValue(group, SvgLayerProperties.Attributes.GroupMode, SvgLayerProperties.LayerGroupMode);
        SvgFormatterHelpers.SetAttributeValue(group, SvgLayerProperties.Attributes.Label, $"Camada {index}");
        // Appended as the last child of the document root.
        formatter.SvgDoc.Children.Add(group);

        // Numbered one past the highest DisplayNumber, independent of the id index; numbers 1 and
        // 5 give 6.
        var nextDisplayNumber = formatter.LayerParameters.Count > 0
            ? formatter.LayerParameters.Max(l => l.DisplayNumber) + 1
            : 1;
        var parameters = new LayerParameters(group)
        {
            Name = $"Camada {index}",
            FillingType = GCodeCommon.RasterMode.PretoEBranco,
            DisplayNumber = nextDisplayNumber,
        };
        formatter.LayerParameters.Add(parameters);
        formatter.WriteLayerParameters(group, parameters);
        formatter.IsSaved = false;

        RebuildLayers();
        // The rebuilt layer is found by its new id and selected.
        SelectedLayer = Layers.LastOrDefault(l => l.LayerParameters.Id == group.ID);
        SelectedSvg!.QueueBackgroundDocumentSync();
    }

    public void MoveObjectToLayer(SvgWorkspaceObject obj, SvgWorkspaceLayer targetLayer) =>
        MoveObjectsToLayer(new[] { obj }, targetLayer);

    public void MoveObjectsToLayer(IReadOnlyList<SvgWorkspaceObject> objects, SvgWorkspaceLayer targetLayer)
    {
        var formatter = SelectedSvg?.Formatter;
        if (formatter?.SvgDoc is null || objects.Count == 0) return;

        var changed = false;
        var moved = new List<SvgElement>();
        // Every non-redundant object is reselected afterwards, including those already in the
        // target layer.
        foreach (var obj in WithoutRedundantDescendants(objects))
        {
            moved.Add(obj.Element);
            // An object whose parent group is already the layer group is not moved.
            if (!ReferenceEquals(obj.ParentGroup, targetLayer.GroupElement))
            {
                SvgLayerReparentService.MoveElementToGroup(obj.Element, targetLayer.GroupElement);
                changed = true;
            }
        }
        // Nothing is rebuilt when every object was already a direct child of the target layer.
        if (!changed) return;

        var targetLayerId = targetLayer.LayerParameters.Id;
        formatter.IsSaved = false;
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => moved.Contains(o.Element)));
        var newLayer = Layers.FirstOrDefault(l => l.LayerParameters.Id == targetLayerId);
        if (newLayer is not null)
        {
            newLayer.IsExpanded = true;
        }
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    /// <summary>True when the selection can be grouped (at least one object).</summary>
    public bool CanGroupSelection => _selectedObjects.Count > 0;

    /// <summary>True when at least one selected object is a group that can be ungrouped.</summary>
    public bool CanUngroupSelection => _selectedObjects.Any(o => o.IsGroup);

    /// <summary>
    /// "Criar grupo": wraps the selection into a new <c>&lt;svg:g&gt;</c>
    /// inside the selection's common parent. Transforms are compensated so the
    /// geometry keeps its position. The new group is selected as one object and
    /// the change is recorded in the history.
    /// </summary>
    public void GroupSelection()
    {
        var formatter = SelectedSvg?.Formatter;
        // Needs a document and a non-empty selection; selected descendants of selected groups are
        // dropped before wrapping.
        if (formatter?.SvgDoc is null || _selectedObjects.Count == 0) return;

        var selection = WithoutRedundantDescendants(_selectedObjects);
        var elements = selection.Select(o => o.Element).ToList();
        if (elements.Count == 0) return;

        // Objects from different parents are grouped inside the group of the
        // owner layer with the highest order.
        var parents = elements.Select(e => e.Parent).Distinct().ToList();
        var targetParent = parents.Count == 1 && parents[0] is SvgGroup commonParent
            ? commonParent
            : selection.Select(o => o.OwnerLayer).OrderByDescending(l => l.Order).First().GroupElement;

        // Indexes every element in the order Descendants() yields it, so group members keep that
        // order; elements not found sort last.
        var documentOrder = new Dictionary<SvgElement, int>();
        var index = 0;
        foreach (var element in formatter.SvgDoc.Descendants())
        {
            documentOrder[element] = index++;
        }
        elements = elements.OrderBy(e => documentOrder.TryGetValue(e, out var order) ? order : int.MaxValue).ToList();

        // The group is placed at the lowest index among members already under the target parent.
        // Members at child indices 2 and 5 put the group at 2. When no member is there, it goes at
        // the end.
        var indices = elements
            .Where(e => ReferenceEquals(e.Parent, targetParent))
            .Select(e => targetParent.Children.IndexOf(e))
            .Where(i => i >= 0)
            .ToList();
        var insertIndex = indices.Count > 0 ? indices.Min() : targetParent.Children.Count;

        var group = new SvgGroup();
        // The group gets the first free id of the form group{n}.
        AssignUniqueGroupId(formatter.SvgDoc, group);

        // Transforms are compensated so each member keeps the exact screen
        // position it had, even members nested deeper than the wrap point.
        var targetAncestors = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(targetParent);
        // Each entry keeps the element's original parent, index and transforms for undo, together
        // with its compensated transforms for redo.
        var entries = elements.Select(e => new GroupElementsOperation.Entry(
                e,
                (SvgGroup)e.Parent,
                ((SvgGroup)e.Parent).Children.IndexOf(e),
                e.Transforms,
                SvgLayerReparentService.ComputeCompensatedTransforms(e, targetAncestors)))
            .ToList();
        var operation = new GroupElementsOperation(group, targetParent, insertIndex, entries);
        // Applied by Redo here, then recorded as one history step.
        operation.Redo();
        RecordHistory(operation);

        formatter.IsSaved = false;
        RebuildLayers();
        // The new group is selected as a single object, found again after the rebuild.
        SelectedObject = AllObjectsRecursive.FirstOrDefault(o => o.Element == group);
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    /// <summary>
    /// "Desagrupar": replaces every selected group with its children in its
    /// exact place, undoable. Children get compensated transforms so they keep
    /// their on-screen position.
    /// </summary>
    public void UngroupSelection()
    {
        var formatter = SelectedSvg?.Formatter;
        if (formatter?.SvgDoc is null) return;

        // Non-group objects in the selection are ignored.
        var groups = _selectedObjects.Where(o => o.IsGroup).ToList();
        if (groups.Count == 0) return;

        var records = new List<UngroupElementsOperation.GroupRecord>();
        foreach (var obj in groups)
        {
            var group = (SvgGroup)obj.Element;
            // Groups whose parent is not an SvgGroup are skipped.
            if (group.Parent is not SvgGroup parent) continue;
            var groupIndex = parent.Children.IndexOf(group);

            // The compensating transform maps each child back to exactly the
            // same visual position inside the parent.
            var parentAncestors = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(parent);
            // Children are copied to a list before the operation rearranges the group.
            var children = group.Children.ToList()
                .Select(child => new UngroupElementsOperation.ChildMove(
                    child,
                    child.Transforms,
                    SvgLayerReparentService.ComputeCompensatedTransforms(child, parentAncestors)))
                .ToList();
            records.Add(new UngroupElementsOperation.GroupRecord(group, parent, groupIndex, children));
        }
        if (records.Count == 0) return;

        var operation = new UngroupElementsOperation(records);
        operation.Redo();
        RecordHistory(operation);

        // The released children become the new selection.
        var releasedElements = records.SelectMany(r => r.Children).Select(c => c.Element).ToHashSet();
        formatter.IsSaved = false;
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => releasedElements.Contains(o.Element)));
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    /// <summary>
    /// Panel-driven batch move from a drop on a group row in the "Elementos"
    /// tab: every selected object that is not the group itself, already in it,
    /// nor one of its ancestors is reparented into it.
    /// </summary>
    public void MoveObjectToGroup(SvgWorkspaceObject obj, SvgWorkspaceObject groupObject) =>
        MoveObjectsToGroup(new[] { obj }, groupObject);

    public void MoveObjectsToGroup(IReadOnlyList<SvgWorkspaceObject> objects, SvgWorkspaceObject groupObject)
    {
        var formatter = SelectedSvg?.Formatter;
        // Does nothing unless the drop target is a group.
        if (formatter?.SvgDoc is null || objects.Count == 0 || !groupObject.IsGroup) return;

        var targetGroup = (SvgGroup)groupObject.Element;
        var moved = new List<SvgElement>();
        foreach (var obj in WithoutRedundantDescendants(objects))
        {
            // Skips the group itself, objects already directly inside it, and any object that
            // contains it.
            if (ReferenceEquals(obj.Element, targetGroup) ||
                ReferenceEquals(obj.ParentGroup, targetGroup) ||
                IsAncestorOf(obj.Element, targetGroup))
                continue;

            moved.Add(obj.Element);
            SvgLayerReparentService.MoveElementToGroup(obj.Element, targetGroup);
        }
        if (moved.Count == 0) return;

        formatter.IsSaved = false;
        // This path syncs the temp file at once and refreshes the preview directly, instead of
        // queuing a background sync.
        formatter.SyncDocumentToTempFile();
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => moved.Contains(o.Element)));
        var newObj = AllObjectsRecursive.FirstOrDefault(o => o.Element == targetGroup);
        if (newObj is not null)
        {
            // Opens the target group and its layer, so the moved rows can be seen.
            newObj.IsExpanded = true;
        }

        var expandLayer = groupObject.OwnerLayer;
        if (expandLayer is not null)
        {
            var newLayer = Layers.FirstOrDefault(l => l.LayerParameters.Id == expandLayer.LayerParameters.Id);
            if (newLayer is not null) newLayer.IsExpanded = true;
        }

        SelectedSvg!.RefreshPreviewSvgFile();
        PreviewRefreshed?.Invoke();
    }

    public void MoveObjectOutOfGroup(SvgWorkspaceObject obj) => MoveObjectsOutOfGroup(new[] { obj });

    public void MoveObjectsOutOfGroup(IReadOnlyList<SvgWorkspaceObject> objects)
    {
        var formatter = SelectedSvg?.Formatter;
        if (formatter?.SvgDoc is null || objects.Count == 0) return;

        var changed = false;
        var moved = new List<SvgElement>();
        // Every non-redundant object is reselected, including those that could not move.
        foreach (var obj in WithoutRedundantDescendants(objects))
        {
            moved.Add(obj.Element);
            // Top-level objects stay put. A nested object moves one level up into its grandparent
            // group; an object in group g under layer L moves into L.
            if (obj.ParentObject is null) continue;
            if (obj.ParentGroup?.Parent is not SvgGroup parentGroup) continue;

            SvgLayerReparentService.MoveElementToGroup(obj.Element, parentGroup);
            changed = true;
        }
        if (!changed) return;

        formatter.IsSaved = false;
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => moved.Contains(o.Element)));
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    private static List<SvgWorkspaceObject> WithoutRedundantDescendants(IReadOnlyList<SvgWorkspaceObject> objects)
    {
        // A selection [g, child of g, z] becomes [g, z], in the original order, because removing
        // or moving g takes its child along.
        var set = new HashSet<SvgElement>(objects.Select(o => o.Element));
        return objects.Where(o => !HasAncestorIn(o.Element, set)).ToList();
    }

    private static bool HasAncestorIn(SvgElement element, HashSet<SvgElement> set)
    {
        // Walks the Parent chain up to the root.
        for (var ancestor = element.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (set.Contains(ancestor)) return true;
        }

        return false;
    }

    private static bool IsAncestorOf(SvgElement candidate, SvgElement element)
    {
        // A strict ancestor test; an element is not its own ancestor.
        for (var ancestor = element.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (ReferenceEquals(ancestor, candidate)) return true;
        }

        return false;
    }

    private static void AssignUniqueGroupId(SvgDocument document, SvgGroup group)
    {
        // Picks the smallest free id of the form group{n}.
        var index = 1;
        while (document.GetElementById($"group{index}") is not null)
        {
            index++;
        }
        group.ID = $"group{index}";
    }

    /// <summary>
    /// Layer that new shapes and pasted copies are added to: the selected layer,
    /// else the selection's layer, else the active layer, else the first one.
    /// </summary>
    public SvgWorkspaceLayer? TargetLayerForNewObjects =>
        SelectedLayer
        ?? _selectedObject?.OwnerLayer
        ?? Layers.FirstOrDefault(l => l.LayerParameters.Id == _activeLayerId)
        ?? Layers.FirstOrDefault();

    /// <summary>
    /// Adds a toolbox shape to the active layer, records it for undo and selects it so the user can
    /// configure it immediately.
    /// </summary>
    public void AddObject(SvgVisualElement element)
    {
        var formatter = SelectedSvg?.Formatter;
        var targetLayer = TargetLayerForNewObjects;
        // Needs both a document and a target layer.
        if (formatter?.SvgDoc is null || targetLayer is null) return;

        // The id is chosen before insertion, as the first free {base}{n} for the element's kind.
        AssignUniqueId(formatter.SvgDoc, element);
        // Appended as the last child of the layer group.
        targetLayer.GroupElement.Children.Add(element);
        RecordHistory(new AddElementOperation(targetLayer.GroupElement, element));

        formatter.IsSaved = false;
        RebuildLayers();
        // Found in AllObjects, which is enough because the element was added directly to a layer
        // group.
        SelectedObject = AllObjects.FirstOrDefault(o => o.Element == element);
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    private static void AssignUniqueId(SvgDocument document, SvgElement element)
    {
        // With rect1 and rect2 present, a new rectangle becomes rect3; kinds not listed here use
        // shape{n}.
        var baseName = element switch
        {
            SvgRectangle => "rect",
            SvgEllipse => "ellipse",
            SvgCircle => "circle",
            SvgLine => "line",
            SvgText => "text",
            _ => "shape"
        };

        var index = 1;
        while (document.GetElementById($"{baseName}{index}") is not null)
        {
            index++;
        }

        element.ID = $"{baseName}{index}";
    }

    public bool CanCopySelection => _selectedObjects.Count > 0;

    /// <summary>
    /// Supplied from outside; when null, no bounds are passed on.
    /// </summary>
    public Func<Rect?>? SelectionBoundsProvider { get; set; }

    public Func<uint>? ClipboardSequenceNumberProvider { get; set; }

    public Func<bool>? ExternalClipboardHasContentProvider { get; set; }

    /// <summary>
    /// CanPaste also accepts content on the external clipboard, while CanPasteToLayer only looks at
    /// the process clipboard.
    /// </summary>
    public bool CanPaste =>
        (SvgWorkspaceClipboard.Shared.HasContent || (ExternalClipboardHasContentProvider?.Invoke() ?? false))
        && SelectedSvg?.Formatter?.SvgDoc is not null;

    public bool CanPasteToLayer =>
        SvgWorkspaceClipboard.Shared.HasContent && SelectedSvg?.Formatter?.SvgDoc is not null;

    /// <summary>
    /// Ctrl+C: copies the selected objects to the process clipboard (geometry
    /// in millimeters), remembering each copy's source layer
    /// (see <see cref="SvgWorkspaceClipboard"/>).
    /// <paramref name="contentBoundsMm"/> is the whole selection's union as currently rendered on
    /// the canvas; when null, the bounds come from <see cref="SelectionBoundsProvider"/>.
    /// </summary>
    public void CopySelection(Rect? contentBoundsMm = null)
    {
        var formatter = SelectedSvg?.Formatter;
        // Does nothing without a document or a selection.
        if (formatter?.SvgDoc is null || _selectedObjects.Count == 0) return;

        var documentToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        // Each entry stores a deep copy, its absolute matrix in millimetres (its own and ancestor
        // transforms, then document-to-mm), and its source layer Id. Redundant descendants are
        // skipped because their ancestor's copy contains them.
        SvgWorkspaceClipboard.Shared.SetContent(
            WithoutRedundantDescendants(_selectedObjects)
                .Select(o => new SvgWorkspaceClipboard.Entry(
                    o.Element.DeepCopy()!,
                    SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(o.Element) * documentToMm,
                    o.OwnerLayer.LayerParameters.Id))
                .ToList(),
            contentBoundsMm ?? SelectionBoundsProvider?.Invoke(),
            ClipboardSequenceNumberProvider?.Invoke());
    }

    /// <summary>
    /// Ctrl+V. <paramref name="targetCenterMm"/> is the live pointer over the
    /// canvas when known (the copy is centered under the cursor), else each
    /// paste is nudged by <see cref="PasteOffsetMm"/> times the paste index.
    /// With a pointer, a known <paramref name="visibleAreaMm"/> (the canvas
    /// viewport, document mm) keeps the pasted span inside that area.
    /// </summary>
    public void PasteClipboard(Point? targetCenterMm = null, Rect? visibleAreaMm = null, SvgWorkspaceLayer? forceTargetLayer = null)
    {
        var facade = SelectedSvg;
        var formatter = facade?.Formatter;
        var clipboard = SvgWorkspaceClipboard.Shared;
        // Does nothing without a document or clipboard content.
        if (formatter?.SvgDoc is null || !clipboard.HasContent) return;

        var documentToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        // A document-to-mm matrix that cannot be inverted aborts the paste, since copies could not
        // be mapped back into document units.
        if (!documentToMm.TryInvert(out var mmToDocument)) return;

        var deltaMm = ResolvePasteDelta(clipboard, targetCenterMm, visibleAreaMm);

        // With no forced layer, each copy goes back to its source layer when that layer still
        // exists.
        var entries = BuildClonedEntries(clipboard.Entries, deltaMm, formatter, mmToDocument, forceTargetLayer);
        if (entries.Count == 0) return;

        // The copies are already in the document; this records them as one undoable step.
        RecordHistory(new AddElementsOperation(entries));

        var pasted = entries.Select(e => e.Element).ToList();
        formatter.IsSaved = false;
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => pasted.Contains(o.Element)));
        facade!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    private List<AddElementsOperation.Entry> BuildClonedEntries(
        IReadOnlyList<SvgWorkspaceClipboard.Entry> entries,
        Vector deltaMm,
        SvgFormatter formatter,
        Matrix mmToDocument,
        SvgWorkspaceLayer? forceTargetLayer)
    {
        // Called once per paste, or once per tile by ReplicateSelectionAsTiles.
        var deltaMatrix = Matrix.CreateTranslation(deltaMm.X, deltaMm.Y);

        var resultEntries = new List<AddElementsOperation.Entry>();
        foreach (var entry in entries)
        {
            // The layer is chosen in this order: the forced layer, then the source layer by Id,
            // then TargetLayerForNewObjects. Entries without any layer are skipped.
            var targetLayer = forceTargetLayer
                ?? Layers.FirstOrDefault(l => l.LayerParameters.Id == entry.SourceLayerId)
                ?? TargetLayerForNewObjects;
            if (targetLayer is null) continue;

            // Copied again, so every paste or tile gets new elements.
            var copy = entry.Element.DeepCopy();
            if (copy is null) continue;

            SvgImportSanitizer.Sanitize(copy, formatter.SvgDoc, "copy");

            var parentMatrix = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(targetLayer.GroupElement);
            // A target layer whose accumulated matrix cannot be inverted skips the entry.
            if (!parentMatrix.TryInvert(out var invParent)) continue;

            // Avalonia matrices apply left to right: absolute mm, then the mm shift, then back to
            // document units, then into the layer's local space. The copy therefore renders at its
            // copied position plus deltaMm.
            copy.Transforms = SvgTransformCollectionFactory.Build(entry.AbsoluteMatrixMm * deltaMatrix * mmToDocument * invParent);
            targetLayer.GroupElement.Children.Add(copy);
            resultEntries.Add(new AddElementsOperation.Entry(targetLayer.GroupElement, copy));
        }
        return resultEntries;
    }

    /// <summary>
    /// User-requested lattice: columns step along X, rows along Y,
    /// separated by <paramref name="gapMm"/>.
    /// </summary>
    public void ReplicateSelectionAsTiles(int rows, int cols, double gapMm)
    {
        // Row and column counts below 1 become 1, and a 1 by 1 lattice does nothing.
        rows = Math.Max(1, rows);
        cols = Math.Max(1, cols);
        var totalTiles = rows * cols;
        if (totalTiles <= 1) return;

        var facade = SelectedSvg;
        var formatter = facade?.Formatter;
        if (formatter?.SvgDoc is null || _selectedObjects.Count == 0) return;

        var contentBoundsMm = SelectionBoundsProvider?.Invoke();
        // Tiling needs positive selection bounds from SelectionBoundsProvider.
        if (contentBoundsMm is null || contentBoundsMm.Value.Width <= 0 || contentBoundsMm.Value.Height <= 0) return;

        var documentToMm = SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(formatter.SvgDoc, formatter.SvgPath);
        if (!documentToMm.TryInvert(out var mmToDocument)) return;

        var baseEntries = WithoutRedundantDescendants(_selectedObjects)
            .Select(o => new SvgWorkspaceClipboard.Entry(
                o.Element.DeepCopy()!,
                SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(o.Element) * documentToMm,
                o.OwnerLayer.LayerParameters.Id))
            .ToList();
        if (baseEntries.Count == 0) return;

        // Bounds of 20 by 10 mm with a 5 mm gap give a pitch of 25 mm across and 15 mm down.
        var pitchX = contentBoundsMm.Value.Width + gapMm;
        var pitchY = contentBoundsMm.Value.Height + gapMm;

        var allGeneratedEntries = new List<AddElementsOperation.Entry>();

        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                // Tile (0, 0) is the original selection; a 2 by 3 lattice adds 5 copies at (25,
                // 0), (50, 0), (0, 15), (25, 15) and (50, 15) mm.
                if (r == 0 && c == 0) continue;

                var deltaMm = new Vector(c * pitchX, r * pitchY);
                var tileEntries = BuildClonedEntries(baseEntries, deltaMm, formatter, mmToDocument, null);
                allGeneratedEntries.AddRange(tileEntries);
            }
        }

        if (allGeneratedEntries.Count == 0) return;

        // All tiles form one history step, and the new copies become the selection.
        RecordHistory(new AddElementsOperation(allGeneratedEntries));

        var pastedElements = allGeneratedEntries.Select(e => e.Element).ToList();
        formatter.IsSaved = false;
        RebuildLayers();
        ReplaceSelection(AllObjectsRecursive.Where(o => pastedElements.Contains(o.Element)));
        facade!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    private static Vector ResolvePasteDelta(SvgWorkspaceClipboard clipboard, Point? targetCenterMm, Rect? visibleAreaMm)
    {
        // Without stored bounds or a pointer, the delta grows with each paste; for example, index
        // 2 gives (4, 4) mm.
        if (clipboard.ContentBoundsMm is not { } bounds || targetCenterMm is not { } target)
        {
            // No visual bounds or no live pointer: paste nudged by the
            // process-wide paste counter.
            var offsetMm = PasteOffsetMm * clipboard.NextPasteIndex();
            return new Vector(offsetMm, offsetMm);
        }

        // Center the visible span on the pointer, then keep the whole span — not
        // just the corner — inside the viewport when its dimensions allow, so the
        // pasted selection is fully visible even near a canvas edge.
        var start = new Point(
            target.X - bounds.Width / 2d,
            target.Y - bounds.Height / 2d);

        if (visibleAreaMm is { } area)
        {
            start = new Point(
                FitSpan(start.X, bounds.Width, area.X, area.Right),
                FitSpan(start.Y, bounds.Height, area.Y, area.Bottom));
        }

        // Bounds at (10, 10) of size 20 by 10 with the pointer at (50, 40) give a start of (40,
        // 35) and a delta of (30, 25).
        return start - bounds.TopLeft;
    }

    /// <summary>
    /// Keeps a line segment of <paramref name="size"/> starting at
    /// <paramref name="start"/> inside [<paramref name="min"/>,
    /// <paramref name="max"/>] along one axis: centered when the segment is
    /// longer than the range, otherwise clamped inside it.
    /// </summary>
    private static double FitSpan(double start, double size, double min, double max)
    {
        // With range [0, 100], size 30 and start 90, room is 70, so the start clamps to 70. With
        // size 120, room is -20 and the start is -10, spreading the overhang evenly on both sides.
        var room = max - min - size;
        return room <= 0d
            ? min + room / 2d
            : Math.Clamp(start, min, min + room);
    }

    public void DeleteObject(SvgWorkspaceObject obj) => DeleteObjects(new[] { obj });

    /// <summary>
    /// Removes a whole batch of objects in one history step. Selected descendants of other
    /// selected objects are redundant (the ancestor's removal takes them along) and skipped.
    /// </summary>
    public void DeleteObjects(IReadOnlyList<SvgWorkspaceObject> objects)
    {
        var formatter = SelectedSvg?.Formatter;
        if (formatter?.SvgDoc is null || objects.Count == 0) return;
        // Locked objects stay on the canvas.
        objects = objects.Where(o => !o.EffectiveIsLocked).ToList();
        if (objects.Count == 0) return;

        var entries = new List<DeleteElementsOperation.Entry>();
        foreach (var obj in WithoutRedundantDescendants(objects))
        {
            var parent = obj.ParentGroup;
            if (parent is null) continue;
            // Each index is read just before its own removal; removing siblings at 1 and 3 in that
            // order records 1, then 2.
            var index = parent.Children.IndexOf(obj.Element);
            if (index < 0) continue;

            entries.Add(new DeleteElementsOperation.Entry(parent, obj.Element, index));
            // Removal happens here, before the operation is recorded, and RebuildLayers then
            // clears the selection.
            parent.Children.Remove(obj.Element);
        }
        if (entries.Count == 0) return;

        RecordHistory(new DeleteElementsOperation(entries));

        formatter.IsSaved = false;
        RebuildLayers();
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    /// <summary>
    /// Escape while drawing: drops the element without recording any history (nothing happened).
    /// </summary>
    public void DiscardObject(SvgWorkspaceObject obj)
    {
        var document = SelectedSvg?.Formatter?.SvgDoc;
        if (document is null) return;
        (obj.ParentGroup ?? (SvgElement)obj.OwnerLayer.GroupElement).Children.Remove(obj.Element);
        // The element is passed to DiscardAdd, and HistoryChanged is raised so history views can
        // update.
        CurrentHistory?.DiscardAdd(obj.Element);
        RebuildLayers();
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
        HistoryChanged?.Invoke();
    }

    private void DeleteSelectedLayer()
    {
        var formatter = SelectedSvg?.Formatter;
        // Repeats the command's guard: a selected, empty, unlocked layer, with at least one other
        // layer remaining.
        if (SelectedLayer is null || formatter?.SvgDoc is null || Layers.Count <= 1 ||
            SelectedLayer.Objects.Count > 0 || SelectedLayer.LayerParameters.IsLocked) return;

        // Captured before removal; deleting index 2 then selects index 1, and deleting index 0
        // selects the new first layer.
        var index = Layers.IndexOf(SelectedLayer);
        formatter.SvgDoc.Children.Remove(SelectedLayer.GroupElement);
        // RemoveAll reads SelectedLayer, so it has to run before SelectedLayer is cleared below.
        formatter.LayerParameters.RemoveAll(l => l.Id == SelectedLayer.LayerParameters.Id);
        formatter.IsSaved = false;

        // Cleared so RebuildLayers does not try to restore the deleted layer by its Id.
        SelectedLayer = null;
        RebuildLayers();
        SelectedLayer = Layers.ElementAtOrDefault(Math.Max(0, index - 1)) ?? Layers.FirstOrDefault();
        SelectedSvg!.QueueBackgroundDocumentSync(() => NotifyPreviewRefreshed());
    }

    private static void SwapChildren(SvgElementCollection children, SvgElement first, SvgElement second)
    {
        // Swaps two positions through the indexer; nothing happens when either element is missing
        // or both are the same.
        var firstIndex = children.IndexOf(first);
        var secondIndex = children.IndexOf(second);
        if (firstIndex < 0 || secondIndex < 0 || firstIndex == secondIndex) return;

        children[firstIndex] = second;
        children[secondIndex] = first;
    }
}
