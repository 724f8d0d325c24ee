/*
 * Drives an SVG editing workspace. It turns the layer manager's selection and history into toolbar
 * commands and visibility flags, and sends toolbar field edits back to the selection. The
 * constructor builds the dialogs and commands, derives reactive booleans and widths from
 * ActiveTool, IsCompactToolbar and ActiveToolbarGroup, and subscribes each field to its Apply
 * handler. Shape combination runs in fixed steps: plan the operands in document order, confirm if
 * they sit in different layers, compute in the bottom object's parent coordinates, then swap the
 * originals for one path in a single history entry. After that it rebuilds the layers, selects the
 * result and queues a document sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.ViewModels;
using Svg;
using System.Reactive.Linq;
using ReactiveUI.Fody.Helpers;
using DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace
{
    public partial class SvgWorkspaceEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by the layer confirmation dialog and by every notice shown while combining
        /// shapes.
        /// </summary>
        private const string BooleanTitle = "Combinar formas";
        private const string ConvertToPathTitle = "Converter em caminho";

        private readonly SvgLayerManagerViewModel _layerManager;
        private readonly Func<SvgWorkspaceObject, Rect?> _boundsProvider;
        private readonly Func<SvgWorkspaceObject, IReadOnlyList<Geometry>> _geometryProvider;

        /// <summary>
        /// While this is true, FieldChanges drops every field value. Values the selection writes
        /// into the fields therefore never come back as edits.
        /// </summary>
        private bool _syncingFields;
        private SvgTextBase? _editingTextRun;
        private IReadOnlyList<SvgTextBase>? _editingLineRuns;
        private SvgWorkspaceObject? _editingTextObject;
        private SvgModuleFacade? _editingTextFacade;
        private string? _editingOriginalContent;
        private bool _editingFormatterWasSaved;
        private bool _editingRemoveIfEmpty;
        private List<(SvgElement, SvgPaintServer, SvgPaintServer)>? _editingHiddenPaints;
        private bool _applyingFieldTransform;
        private double _appliedScalePercent;
        private double _appliedRotationDeg;
        private double _appliedSkewDeg;
        private const double MinFieldSizeMm = 0.001;

        private readonly ObservableAsPropertyHelper<bool> _isSelectToolActive;
        private readonly ObservableAsPropertyHelper<bool> _isPanToolActive;
        private readonly ObservableAsPropertyHelper<bool> _isRectangleToolActive;
        private readonly ObservableAsPropertyHelper<bool> _isEllipseToolActive;
        private readonly ObservableAsPropertyHelper<bool> _isLineToolActive;
        private readonly ObservableAsPropertyHelper<bool> _isPolygonToolActive;
        private readonly ObservableAsPropertyHelper<bool> _isTextToolActive;
        private readonly ObservableAsPropertyHelper<bool> _hasToolbarContent;
        private readonly ObservableAsPropertyHelper<bool> _showTransformFields;
        private readonly ObservableAsPropertyHelper<bool> _showFontFields;
        private readonly ObservableAsPropertyHelper<bool> _showPolygonSides;
        private readonly ObservableAsPropertyHelper<bool> _showShapeCornerRadius;
        private readonly ObservableAsPropertyHelper<bool> _showToolbarGroupSelector;
        private readonly ObservableAsPropertyHelper<bool> _showSizeFields;
        private readonly ObservableAsPropertyHelper<bool> _showPositionFields;
        private readonly ObservableAsPropertyHelper<bool> _showRotationFields;
        private readonly ObservableAsPropertyHelper<bool> _isSizeGroupActive;
        private readonly ObservableAsPropertyHelper<bool> _isPositionGroupActive;
        private readonly ObservableAsPropertyHelper<bool> _isRotationGroupActive;
        private readonly ObservableAsPropertyHelper<double> _toolbarFieldWidth;
        private readonly ObservableAsPropertyHelper<double> _toolbarSmallFieldWidth;
        private readonly ObservableAsPropertyHelper<double> _toolbarCountFieldWidth;
        private readonly ObservableAsPropertyHelper<double> _toolbarComboWidth;

        private DragKind _dragKind;
        private Point _dragStart;
        private Point _dragAnchor;
        private Point _dragCenter;
        private bool _dragScaleX;
        private bool _dragScaleY;
        private Pen? _hitTestPen;
        internal const int PreviewDetailThreshold = 300;
        public const double NodeHitRadiusPx = 7d;
        private bool _rebindingNodeEdit;
        private NodeDragKind _nodeDragKind;
        private Point _nodeDragStartLocal;
        private PathNode? _nodeDragHandleNode;
        private HandleSide _nodeDragHandleSide;
        private Point _nodeDragGrab;
        /// <summary>
        /// Created once in the constructor and kept for the view model's lifetime.
        /// </summary>
        private readonly List<NodeSnapshot> _nodeDragSnapshot;

        /// <summary>
        /// The workspace edits the document of <paramref name="layerManager"/>: its selection and
        /// history drive the toolbar, and object bounds and outlines are measured in content mm
        /// from the selected document.
        /// </summary>
        public SvgWorkspaceEditorViewModel(SvgLayerManagerViewModel layerManager)
        {
            _layerManager = layerManager;
            // Bounds come from the same mm geometry used for hit testing. They are null when no
            // SVG with a document is selected or when no geometry can be built.
            _boundsProvider = obj => BuildObjectGeometry(obj) is { } geometry ? geometry.Bounds : null;
            _geometryProvider = BuildObjectParts;
            _nodeDragSnapshot = new List<NodeSnapshot>();

            // The combination flow goes ahead only when this dialog returns Sim. Any other answer
            // cancels silently.
            BooleanLayersDialog = new PopupDialogViewModel { Title = BooleanTitle, Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao };
            DistributeOverflowDialog = new PopupDialogViewModel { Title = "Distribuir camadas", Buttons = PopupDialogButtons.Ok };
            MissingFontsDialog = new PopupDialogViewModel { Title = "Fontes ausentes", Buttons = PopupDialogButtons.Ok };
            DxfImportDialog = new PopupDialogViewModel { Title = "Importar DXF", Buttons = PopupDialogButtons.Ok };
            PdfImportDialog = new PopupDialogViewModel { Title = "Importar PDF", Buttons = PopupDialogButtons.Ok };
            PdfPageDialog = new PopupDialogViewModel { Title = "Página do PDF", Buttons = PopupDialogButtons.Ok | PopupDialogButtons.Cancelar };
            // The trace dialog calls back into this view model for previews and for the final
            // trace.
            ImageTraceDialog = new ImageTraceDialogViewModel { OnPreview = GenerateImageTracePreviewAsync, OnConfirm = ApplyImageTraceAsync };
            ReplicateDialog = new ReplicateDialogViewModel { OnConfirm = ReplicateSelectionAsTiles };
            DistributeDialog = new DistributeDialogViewModel { OnConfirm = DistributeLayersForSheetUsage };

            // One observable serves as the enable gate for many commands and as the source of
            // ShowTransformFields.
            IObservable<bool> hasSelection = this.WhenAnyValue(x => x.HasSelection);
            ToggleKeepProportionsCommand = ReactiveCommand.Create(ToggleProportions);
            ToggleFontBoldCommand = ReactiveCommand.Create(ToggleFontBold);
            ToggleFontItalicCommand = ReactiveCommand.Create(ToggleFontItalic);
            SetToolCommand = ReactiveCommand.Create<SvgCanvasTool>(SelectTool);
            // Commands that need more than a selection are gated by their own Can* flags instead
            // of hasSelection.
            DeleteSelectionCommand = ReactiveCommand.Create(DeleteSelection, this.WhenAnyValue(x => x.CanDeleteSelection));
            ToggleSelectionLockCommand = ReactiveCommand.Create(ToggleSelectionLock, hasSelection);
            GroupSelectionCommand = ReactiveCommand.Create(GroupSelection, this.WhenAnyValue(x => x.CanGroupSelection));
            UngroupSelectionCommand = ReactiveCommand.Create(UngroupSelection, this.WhenAnyValue(x => x.CanUngroupSelection));
            ToggleFillCommand = ReactiveCommand.Create(ToggleSelectionFill, this.WhenAnyValue(x => x.CanFillSelection));
            ToggleStrokeCommand = ReactiveCommand.Create(ToggleSelectionStroke, this.WhenAnyValue(x => x.CanStrokeSelection));
            InvertColorsCommand = ReactiveCommand.Create(InvertSelectionColors, hasSelection);
            ResetSelectionTransformsCommand = ReactiveCommand.Create(ResetSelectionTransforms, hasSelection);
            UndoCommand = ReactiveCommand.Create(Undo, this.WhenAnyValue(x => x.CanUndo));
            RedoCommand = ReactiveCommand.Create(Redo, this.WhenAnyValue(x => x.CanRedo));
            ImportImageCommand = ReactiveCommand.CreateFromTask(ImportImageAsync);
            ImportSvgCommand = ReactiveCommand.CreateFromTask(ImportSvgAsync);
            AlignSelectionCommand = ReactiveCommand.Create<SvgAlignEdge>(AlignSelection, hasSelection);
            CenterSelectionOnPageCommand = ReactiveCommand.Create(CenterSelectionOnPage, hasSelection);
            MirrorSelectionCommand = ReactiveCommand.Create<SvgMirrorAxis>(MirrorSelection, hasSelection);
            // The command only opens the dialog. The real work happens in the dialog's OnConfirm
            // callback.
            TraceImageCommand = ReactiveCommand.Create(ImageTraceDialog.Open, this.WhenAnyValue(x => x.CanTraceSelectedImage));
            ReplicateSelectionCommand = ReactiveCommand.Create(ReplicateDialog.Open, hasSelection);
            DistributeLayersCommand = ReactiveCommand.Create(OpenDistributeDialog);

            IObservable<SvgCanvasTool> tool = this.WhenAnyValue(x => x.ActiveTool);
            // Each of these flags is true only for its own tool value, so at most one is true at a
            // time.
            _isSelectToolActive = tool.Select(t => t == SvgCanvasTool.Select).ToProperty(this, x => x.IsSelectToolActive);
            _isPanToolActive = tool.Select(t => t == SvgCanvasTool.Pan).ToProperty(this, x => x.IsPanToolActive);
            _isRectangleToolActive = tool.Select(t => t == SvgCanvasTool.Rectangle).ToProperty(this, x => x.IsRectangleToolActive);
            _isEllipseToolActive = tool.Select(t => t == SvgCanvasTool.Ellipse).ToProperty(this, x => x.IsEllipseToolActive);
            _isLineToolActive = tool.Select(t => t == SvgCanvasTool.Line).ToProperty(this, x => x.IsLineToolActive);
            _isPolygonToolActive = tool.Select(t => t == SvgCanvasTool.Polygon).ToProperty(this, x => x.IsPolygonToolActive);
            _isTextToolActive = tool.Select(t => t == SvgCanvasTool.Text).ToProperty(this, x => x.IsTextToolActive);

            // The toolbar shows the transform fields for any selection, the font fields for text and
            // the shape fields where the selected shape has them. A compact toolbar shows one group of
            // transform fields at a time, picked by its group selector, with narrower fields.
            _showTransformFields = hasSelection.ToProperty(this, x => x.ShowTransformFields);
            _showFontFields = this.WhenAnyValue(x => x.IsTextSelection).ToProperty(this, x => x.ShowFontFields);
            _showPolygonSides = this.WhenAnyValue(x => x.CanEditPolygonSides).ToProperty(this, x => x.ShowPolygonSides);
            _showShapeCornerRadius = this.WhenAnyValue(x => x.CanEditShapeCornerRadius).ToProperty(this, x => x.ShowShapeCornerRadius);
            // HasToolbarContent is true as soon as any one of the four field groups is visible.
            _hasToolbarContent = this.WhenAnyValue(x => x.ShowTransformFields, x => x.ShowFontFields, x => x.ShowPolygonSides, x => x.ShowShapeCornerRadius,
                    (transform, font, sides, radius) => transform || font || sides || radius)
                .ToProperty(this, x => x.HasToolbarContent);
            IObservable<bool> compact = this.WhenAnyValue(x => x.IsCompactToolbar);
            IObservable<SvgToolbarGroup> group = this.WhenAnyValue(x => x.ActiveToolbarGroup);
            // The group selector needs both a compact toolbar and a selection. Without a selection
            // there are no transform fields to pick from.
            _showToolbarGroupSelector = compact.CombineLatest(hasSelection, (isCompact, selected) => isCompact && selected)
                .ToProperty(this, x => x.ShowToolbarGroupSelector);
            _isSizeGroupActive = group.Select(g => g == SvgToolbarGroup.Size).ToProperty(this, x => x.IsSizeGroupActive);
            _isPositionGroupActive = group.Select(g => g == SvgToolbarGroup.Position).ToProperty(this, x => x.IsPositionGroupActive);
            _isRotationGroupActive = group.Select(g => g == SvgToolbarGroup.Rotation).ToProperty(this, x => x.IsRotationGroupActive);
            // With a compact toolbar and Size as the active group, only the size fields show. On a
            // full toolbar, all three groups show whenever there is a selection.
            _showSizeFields = ShowsGroup(x => x.IsSizeGroupActive).ToProperty(this, x => x.ShowSizeFields);
            _showPositionFields = ShowsGroup(x => x.IsPositionGroupActive).ToProperty(this, x => x.ShowPositionFields);
            _showRotationFields = ShowsGroup(x => x.IsRotationGroupActive).ToProperty(this, x => x.ShowRotationFields);
            // Compact widths are narrower: for example 56 instead of 72 for standard fields, and
            // 120 instead of 160 for combos.
            _toolbarFieldWidth = compact.Select(c => c ? 56d : 72d).ToProperty(this, x => x.ToolbarFieldWidth);
            _toolbarSmallFieldWidth = compact.Select(c => c ? 44d : 56d).ToProperty(this, x => x.ToolbarSmallFieldWidth);
            _toolbarCountFieldWidth = compact.Select(c => c ? 40d : 48d).ToProperty(this, x => x.ToolbarCountFieldWidth);
            _toolbarComboWidth = compact.Select(c => c ? 120d : 160d).ToProperty(this, x => x.ToolbarComboWidth);

            // These calls must run in the constructor. They assign the commands that start out as
            // null! and subscribe their own selection handlers.
            InitializeBooleanOperations();
            InitializeConvertToPath();
            InitializeNodeEditing();

            // Runs on every selection change of the layer manager.
            _layerManager.SelectionChanged += OnSelectionSyncComplete;
            // Replicate and copy take the selection's bounds, in content mm, from the workspace.
            _layerManager.SelectionBoundsProvider = () => SelectionBoundsCanvasMm?.Translate(new Vector(-ContentOffsetX, -ContentOffsetY));
            // RefreshHistoryFlags runs after every history change, and CanUndo and CanRedo gate
            // the undo and redo commands.
            _layerManager.HistoryChanged += RefreshHistoryFlags;
            // The content offset moves canvas coordinates relative to content coordinates, so a
            // change of either offset triggers an update.
            this.WhenAnyValue(x => x.ContentOffsetX, x => x.ContentOffsetY).Subscribe(TriggerUpdate);

            // The toolbar fields show the selection's bounds (canvas mm, as the field handlers read
            // them). Edits of the fields reach the selection; each handler ignores the values the
            // selection itself writes into the fields (_syncingFields).
            this.WhenAnyValue(x => x.SelectionBoundsCanvasMm).Subscribe(SyncFieldsFromSelection);
            // Every field below goes through FieldChanges. The first value and values written
            // while syncing from the selection never reach the handlers.
            FieldChanges(x => x.FieldXMm).Subscribe(ApplyFieldX);
            FieldChanges(x => x.FieldYMm).Subscribe(ApplyFieldY);
            FieldChanges(x => x.FieldWidthMm).Subscribe(ApplyFieldWidth);
            FieldChanges(x => x.FieldHeightMm).Subscribe(ApplyFieldHeight);
            FieldChanges(x => x.FieldScalePercent).Subscribe(ApplyFieldScalePercent);
            FieldChanges(x => x.FieldRotationDeg).Subscribe(ApplyFieldRotation);
            FieldChanges(x => x.FieldSkewDeg).Subscribe(ApplyFieldSkew);
            FieldChanges(x => x.FieldFontSizeMm).Subscribe(ApplyFieldFontSize);
            FieldChanges(x => x.FieldFontBold).Subscribe(ApplyFieldFontBold);
            FieldChanges(x => x.FieldFontItalic).Subscribe(ApplyFieldFontItalic);
            // Blank family names are filtered out, so clearing the font box never applies an empty
            // family.
            FieldChanges(x => x.FieldFontFamily).Where(family => !string.IsNullOrWhiteSpace(family)).Subscribe(family => ApplyFieldFontFamily(family!));
            // Text content edits only go to a preview here. CommitTextContentEdit writes them for
            // real, for example before shapes are combined.
            FieldChanges(x => x.FieldTextContent).Subscribe(content => PreviewTextContentEdit(content!));
            FieldChanges(x => x.PolygonSides).Subscribe(ApplyPolygonSides);
            FieldChanges(x => x.ShapeCornerRadiusMm).Subscribe(ApplyShapeCornerRadius);
            FieldChanges(x => x.FillColor).Subscribe(ApplyFillColor);
            FieldChanges(x => x.FillOpacityPercent).Subscribe(ApplyFillOpacity);
            FieldChanges(x => x.StrokeColor).Subscribe(ApplyStrokeColor);
            FieldChanges(x => x.StrokeOpacityPercent).Subscribe(ApplyStrokeOpacity);
            FieldChanges(x => x.StrokeWidthMm).Subscribe(ApplyStrokeWidth);
        }

        /// <summary>
        /// Later values of a field, without the initial one and without those the selection writes.
        /// </summary>
        private IObservable<T> FieldChanges<T>(System.Linq.Expressions.Expression<Func<SvgWorkspaceEditorViewModel, T>> field)
            => this.WhenAnyValue(field).Skip(1).Where(_ => !_syncingFields);

        /// <summary>
        /// A group is shown when transform fields are visible and either the toolbar is full or
        /// this group is the active one.
        /// </summary>
        private IObservable<bool> ShowsGroup(System.Linq.Expressions.Expression<Func<SvgWorkspaceEditorViewModel, bool>> isGroupActive)
            => this.WhenAnyValue(x => x.ShowTransformFields, x => x.IsCompactToolbar, isGroupActive,
                (transform, isCompact, active) => transform && (!isCompact || active));

        /// <summary>
        /// The geometry is in mm, through the document-to-mm matrix of the selected document. It is
        /// null when no SVG, formatter or document is selected.
        /// </summary>
        private Geometry? BuildObjectGeometry(SvgWorkspaceObject obj)
            => _layerManager.SelectedSvg?.Formatter is { SvgDoc: { } document } formatter
                ? SvgElementGeometryBuilder.Build(obj.Element, SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(document, formatter.SvgPath))
                : null;

        /// <summary>
        /// Same source as BuildObjectGeometry, but split into parts. It returns an empty array
        /// instead of null when no document is selected.
        /// </summary>
        private IReadOnlyList<Geometry> BuildObjectParts(SvgWorkspaceObject obj)
            => _layerManager.SelectedSvg?.Formatter is { SvgDoc: { } document } formatter
                ? SvgElementGeometryBuilder.BuildParts(obj.Element, SvgElementGeometryBuilder.ComputeDocumentToMmMatrix(document, formatter.SvgPath))
                : Array.Empty<Geometry>();

        /// <summary>
        /// Recomputed on every selection change. It is true when at least two top-level operands
        /// are selected.
        /// </summary>
        [Reactive] public bool CanApplyBooleanOperation { get; private set; }

        // Caixa modal que pergunta em qual camada ficará o resultado de uma combinação de formas de camadas diferentes.
        public PopupDialogViewModel BooleanLayersDialog { get; }

        /// <summary>
        /// Stays null! until InitializeBooleanOperations runs from the constructor.
        /// </summary>
        public ReactiveCommand<SvgBooleanOperation, Unit> BooleanOperationCommand { get; private set; } = null!;

        private void InitializeBooleanOperations()
        {
            BooleanOperationCommand = ReactiveCommand.CreateFromTask<SvgBooleanOperation>(
                ApplyBooleanOperationAsync,
                this.WhenAnyValue(x => x.CanApplyBooleanOperation));

            // Only top-level operands count. A group plus one of its own children counts as one
            // operand, so the command stays disabled.
            _layerManager.SelectionChanged += () => CanApplyBooleanOperation = GetBooleanOperands().Count >= 2;
        }

        /// <summary>
        /// Keeps the selection order and drops each object that has a selected ancestor. For
        /// example, the selection {G, A inside G, B} becomes {G, B}.
        /// </summary>
        private List<SvgWorkspaceObject> GetBooleanOperands()
        {
            IReadOnlyList<SvgWorkspaceObject> selection = _layerManager.SelectedObjects;
            HashSet<SvgWorkspaceObject> set = new HashSet<SvgWorkspaceObject>(selection);
            return selection.Where(o => !HasSelectedAncestor(o, set)).ToList();
        }

        /// <summary>
        /// Walks the ParentObject chain up to the root and stops at the first ancestor found in the
        /// selected set.
        /// </summary>
        private static bool HasSelectedAncestor(SvgWorkspaceObject obj, HashSet<SvgWorkspaceObject> selected)
        {
            for (SvgWorkspaceObject? ancestor = obj.ParentObject; ancestor != null; ancestor = ancestor.ParentObject)
            {
                if (selected.Contains(ancestor))
                {
                    return true;
                }
            }

            return false;
        }

        // Combina as formas selecionadas e mantém o resultado como um SVG editável: o objeto de baixo
        // dita cor, traço, altura do traço, opacidade e transparência da forma combinada.
        // Objetos em camadas diferentes só são combinados com a confirmação do usuário em uma caixa modal, e o
        // resultado fica na camada do objeto de baixo (aquele refletido na formatação da caixa de parâmetros).
        public async Task ApplyBooleanOperationAsync(SvgBooleanOperation operation)
        {
            // Combining does nothing while a drag is in progress.
            if (IsDragging)
            {
                return;
            }

            // Any pending text edit is committed first, so the operands are read from the
            // committed document.
            CommitTextContentEdit();

            // Any exception becomes a notice with its message and is not rethrown. The command
            // therefore never faults.
            try
            {
                await ApplyBooleanOperationCoreAsync(operation);
            }
            catch (Exception ex)
            {
                ShowShapeEditNotice(BooleanTitle, "Não foi possível combinar as formas: " + ex.Message);
            }
        }

        private async Task ApplyBooleanOperationCoreAsync(SvgBooleanOperation operation)
        {
            // With no selected SVG or document, it returns without a notice.
            SvgModuleFacade? facade = _layerManager.SelectedSvg;
            SvgDocument? document = facade?.Formatter?.SvgDoc;
            if (facade == null || document == null)
            {
                return;
            }

            string? problem;
            List<SvgWorkspaceObject>? operands = PlanBooleanOperands(document, out problem);
            // A null result with a null problem means the selection passed all checks but fewer
            // than two operands were found in the document. That case returns silently.
            if (operands == null)
            {
                if (problem != null)
                {
                    ShowShapeEditNotice(BooleanTitle, problem);
                }

                return;
            }

            // Operands come back bottom-to-top, so the first one is the bottom object. It decides
            // the layer, the parent and the style of the result.
            SvgWorkspaceObject primary = operands[0];
            // Layers are compared by reference. Two operands in the same layer count once.
            List<SvgWorkspaceLayer> layers = operands.Select(o => o.OwnerLayer).Distinct().ToList();
            if (layers.Count > 1)
            {
                BooleanLayersDialog.Message = $"As formas estão em camadas diferentes (camadas " +
                                              $"{string.Join(", ", layers.Select(l => l.DisplayLabel))}). " +
                                              $"O resultado ficará na camada {primary.OwnerLayer.DisplayLabel}, a do objeto de baixo, " +
                                              "com os parâmetros dela (potência, velocidade, corte ou gravação). Continuar?";

                if (await BooleanLayersDialog.OpenAsync() != PopupDialogResult.Sim)
                {
                    return;
                }

                // O diálogo fica aberto por uma interação do usuário: os objetos podem ter mudado nesse período.
                List<SvgWorkspaceObject>? rechecked = PlanBooleanOperands(document, out problem);
                // The dialog waits for the user, so the plan is rebuilt. It continues only if the
                // same elements come back in the same order; any change aborts silently.
                if (rechecked == null || !rechecked.Select(o => o.Element).SequenceEqual(operands.Select(o => o.Element)))
                {
                    return;
                }

                // The rechecked objects replace the old ones, so the rest of the flow uses current
                // parent and layer data.
                operands = rechecked;
            }

            // Todas as operações são aplicadas na coordenada local do pai do objeto de baixo (ou da camada).
            SvgGroup operationParent = primary.ParentGroup ?? primary.OwnerLayer.GroupElement;
            // parentMatrix maps the parent's local coordinates to document coordinates. Its
            // inverse maps document coordinates into the parent. A singular matrix, such as a zero
            // scale, aborts silently.
            Matrix parentMatrix = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(operationParent);
            if (!parentMatrix.TryInvert(out Matrix documentToParent))
            {
                return;
            }

            // The elements go in bottom-to-top order, together with the document-to-parent matrix,
            // so the result path is expressed in parent coordinates.
            SvgBooleanResult result = SvgBooleanOperations.Compute(
                operands.Select(o => o.Element).ToList(), operation, documentToParent);
            if (!result.Succeeded)
            {
                ShowShapeEditNotice(BooleanTitle, DescribeBooleanFailure(result, operation));
                return;
            }

            // The style comes from the bottom operand.
            SvgPath resultElement = BuildBooleanResultElement(operands[0].Element, result, documentToParent);

            // Substituição atômica: os originais saem e o resultado entra na mesma posição do primeiro deles,
            // tudo numa única operação undoable.
            List<ReplaceElementsOperation.Entry> entries = new List<ReplaceElementsOperation.Entry>();
            // Each original is recorded with its parent and its current index, taken before
            // anything is removed, so the replacement operation knows where every element sat.
            foreach (SvgWorkspaceObject operand in operands)
            {
                SvgGroup parentGroup = operand.ParentGroup!;
                entries.Add(new ReplaceElementsOperation.Entry(
                    parentGroup, operand.Element, parentGroup.Children.IndexOf(operand.Element)));
            }

            // The insert index is read before Redo, while the bottom element is still in place.
            // The result then takes its slot.
            int insertIndex = operationParent.Children.IndexOf(primary.Element);
            var operation2 = new ReplaceElementsOperation(entries, operationParent, insertIndex, resultElement);
            // The operation is applied first and recorded afterwards, so the history holds an
            // operation that is already in effect.
            operation2.Redo();
            _layerManager.RecordHistory(operation2);

            // Marks the document as unsaved.
            facade.Formatter!.IsSaved = false;
            // The layers are rebuilt before selecting, so the workspace objects that wrap the new
            // path exist. The selection then matches them by element reference.
            _layerManager.RebuildLayers();
            _layerManager.ReplaceSelection(
                _layerManager.AllObjectsRecursive.Where(o => o.Element == resultElement).ToList());
            // The document sync runs in the background, and NotifyPreviewRefreshed is passed as
            // its callback.
            facade.QueueBackgroundDocumentSync(_layerManager.NotifyPreviewRefreshed);
        }

        // Objetos válidos para combinar — a ordem do documento (de baixo para cima) vem dele próprio, não da
        // ordem de seleção. Descendentes de uma forma selecionada são descartados: combinar o objeto e o grupo
        // dele ao mesmo tempo sobreporia a geometria.
        private List<SvgWorkspaceObject>? PlanBooleanOperands(SvgDocument document, out string? problem)
        {
            // problem stays null unless a reason can be shown to the user.
            problem = null;
            List<SvgWorkspaceObject> objects = GetBooleanOperands();

            if (objects.Count < 2)
            {
                problem = "Selecione pelo menos duas formas para combiná-las.";
                return null;
            }

            // A single locked object blocks the whole combination.
            if (objects.Any(o => o.EffectiveIsLocked))
            {
                problem = "Há objetos travados na seleção. Destrave-os para combinar as formas.";
                return null;
            }

            // Operar sobre uma forma oculta apagaria trabalho do usuário: o resultado seria inserido visível e a
            // forma ocultada sumiria descartada.
            if (objects.Any(o => ContainsHiddenObject(o.Element)))
            {
                problem = "A seleção tem objetos ocultos (ou grupos com objetos ocultos), que seriam descartados " +
                          "junto com o resultado. Mostre-os, ou tire-os do grupo, antes de combinar.";
                return null;
            }

            // Elements that are no longer found in the document tree are dropped. The rest are
            // sorted from back to front.
            Dictionary<SvgElement, int> order = DocumentOrder(document, objects.Select(o => o.Element));
            objects = objects
                .Where(o => order.ContainsKey(o.Element))
                .OrderBy(o => order[o.Element])
                .ToList();

            // If fewer than two remain after filtering, it returns null without a problem, and the
            // caller stays silent.
            return objects.Count >= 2 ? objects : null;
        }

        /// <summary>
        /// Checks recursively. A visible group counts as hidden if any visual descendant is hidden,
        /// at any depth.
        /// </summary>
        private static bool ContainsHiddenObject(SvgElement element)
        {
            if (SvgFormatterHelpers.IsElementHidden(element))
            {
                return true;
            }

            if (element is SvgGroup group)
            {
                return group.Children.OfType<SvgVisualElement>().Any(ContainsHiddenObject);
            }

            return false;
        }

        /// <summary>
        /// Maps the failure to a message. An empty result is explained per operation, and union
        /// falls to the generic "nothing left" text.
        /// </summary>
        private static string DescribeBooleanFailure(SvgBooleanResult result, SvgBooleanOperation operation)
        {
            return result.Failure switch
            {
                SvgBooleanFailure.NotEnoughShapes =>
                    "Selecione pelo menos duas formas para combiná-las.",
                SvgBooleanFailure.UnsupportedElement =>
                    "Não é possível combinar " + result.Detail +
                    ": só formas e caminhos têm contorno vetorial.",
                SvgBooleanFailure.NoArea =>
                    "Uma das formas não tem área (uma linha, por exemplo), então não há o que unir, " +
                    "subtrair ou cruzar.",
                SvgBooleanFailure.EmptyResult => operation switch
                {
                    SvgBooleanOperation.Difference => "A subtração apagaria a forma inteira: a de baixo está " +
                                                      "totalmente coberta pelas de cima.",
                    SvgBooleanOperation.Intersection => "As formas não se sobrepõem: a interseção ficaria vazia.",
                    _ => "A operação não deixaria nada.",
                },
                _ => "Não foi possível combinar essas formas (contornos degenerados). " +
                     "Tente simplificá-las antes.",
            };
        }

        // Posição de cada elemento na árvore do documento: do fundo (grupos de camada primeiro) para a frente.
        private static Dictionary<SvgElement, int> DocumentOrder(SvgDocument document, IEnumerable<SvgElement> wanted)
        {
            // Walks the tree depth-first with an explicit stack. Children are pushed in reverse,
            // so the first child pops first. For document > layer L > [A, B], the positions are
            // document 0, L 1, A 2, B 3.
            HashSet<SvgElement> set = new HashSet<SvgElement>(wanted);
            Dictionary<SvgElement, int> order = new Dictionary<SvgElement, int>();
            Stack<SvgElement> stack = new Stack<SvgElement>();
            stack.Push(document);

            int position = 0;
            // The walk stops as soon as every wanted element has a position. Elements never found
            // get no entry.
            while (stack.Count > 0 && order.Count < set.Count)
            {
                SvgElement current = stack.Pop();
                if (set.Contains(current))
                {
                    order[current] = position;
                }

                // Every visited node advances the position, so the values rise with document order
                // but are not contiguous.
                position++;
                for (int i = current.Children.Count - 1; i >= 0; i--)
                {
                    stack.Push(current.Children[i]);
                }
            }

            return order;
        }

        // Forma resultante: caminho com o estilo da primeira forma visível do objeto de baixo (que ditou as
        // propriedades de cor, contorno, altura do contorno e transparência da combinação). A geometria vai
        // expressa no sistema local do pai desse objeto; qualquer diferença de escala é compensada na espessura
        // do contorno, para a espessura resultante ser a mostrada na tela.
        private SvgPath BuildBooleanResultElement(
            SvgElement primaryOperand,
            SvgBooleanResult result,
            Matrix documentToParent)
        {
            // The path data is exactly what the boolean computation produced.
            var resultElement = new SvgPath { PathData = result.PathData };

            // Style comes from the first visible leaf of the bottom operand, or from the operand
            // itself when it has no visible leaf.
            SvgVisualElement appearanceSource = FirstVisualLeaf(primaryOperand) ?? (SvgVisualElement)primaryOperand;
            CopyElementAppearance(appearanceSource, resultElement);
            // Transforms are cleared because the path data is already in the parent's coordinates.
            // Keeping the source's transforms would apply them twice.
            resultElement.Transforms = new Svg.Transforms.SvgTransformCollection();
            // The fill rule follows the result, so holes produced by the operation stay holes.
            resultElement.FillRule = result.UseEvenOdd ? SvgFillRule.EvenOdd : SvgFillRule.NonZero;
            // These two attributes are removed from the copied appearance, so the new path does
            // not keep the source's transform baseline or object number.
            resultElement.CustomAttributes.Remove(SvgTransformBaseline.Attribute);
            resultElement.CustomAttributes.Remove(SvgLayerProperties.Attributes.ObjectNumber);

            // Maps the style source's own coordinates, through the document, into the parent's
            // coordinates. This is the scale its stroke was drawn with.
            Matrix totalToParent = SvgElementGeometryBuilder.ComputeSelfAndAncestorMatrix(appearanceSource)
                                   * documentToParent;
            // The square root of the absolute determinant is the mean linear scale. For a source
            // scaled by 2 in both axes inside the parent, the determinant is 4 and the scale is 2.
            double scale = Math.Sqrt(Math.Abs(totalToParent.M11 * totalToParent.M22 - totalToParent.M12 * totalToParent.M21));
            // The stroke is rescaled only for a positive stroke and a scale that is neither about
            // zero nor about one. With a scale of 2, a stroke of 0.5 becomes 1.0 in parent units.
            if (appearanceSource.StrokeWidth.Value > 0f && scale > 1e-9 && Math.Abs(scale - 1d) > 1e-9)
            {
                resultElement.StrokeWidth = new SvgUnit(
                    SvgUnitType.User, (float)(appearanceSource.StrokeWidth.Value * scale));
            }

            return resultElement;
        }

        /// <summary>
        /// A non-group returns itself as a visual element. A group is searched depth-first,
        /// skipping hidden children. An empty group, or one whose children are all hidden, yields
        /// null.
        /// </summary>
        private static SvgVisualElement? FirstVisualLeaf(SvgElement element)
        {
            if (element is not SvgGroup group)
            {
                return element as SvgVisualElement;
            }

            foreach (SvgVisualElement child in group.Children.OfType<SvgVisualElement>())
            {
                if (SvgFormatterHelpers.IsElementHidden(child))
                {
                    continue;
                }

                SvgVisualElement? nested = FirstVisualLeaf(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        [Reactive] public bool CanConvertToPath { get; private set; }
        [Reactive] public bool IsConvertingToPath { get; private set; }

        // Serviço que calcula o contorno do texto.
        public Features.Svg.SvgWorkspace.ITextToPathConverter? TextToPathConverter { get; set; } = new Features.Svg.SvgWorkspace.InkscapeTextToPathConverter();

        /// <summary>
        /// Stays null! until InitializeConvertToPath runs from the constructor.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ConvertToPathCommand { get; private set; } = null!;
    }
}
