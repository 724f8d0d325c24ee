/*
 * Code-behind for a layer panel that turns pointer input on layer headers and object rows into
 * selection changes, context menus, popups and drag-and-drop. Taps follow three selection rules: a
 * plain tap selects one object or clears it, Ctrl toggles objects within a single layer, and Shift
 * selects a range from an anchor. A drag-handle press records an origin point. Moving past a small
 * threshold then starts DoDragDrop, which carries the object and, for multi-selections, the whole
 * batch. While the drag is over the list box, a placement is resolved from the visual tree under
 * the pointer and shown either as a drop-target flag or as an insert line, and this feedback is
 * cleared when the drag leaves or ends.
 */
namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;

using DorleLix.Modules.Shared.Components.MaterialPicker;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Utils;

using Svg;

using GcodeMode = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon.GcodeMode;


public partial class SvgLayerManager : UserControl {
    /// <summary>
    /// Format keys under which drag payloads are stored in the DataObject and read back in
    /// DragOver.
    /// </summary>
    private const string ObjectDragFormat = "DorleLix.SvgWorkspaceObject";
    private const string LayerReorderDragFormat = "DorleLix.SvgWorkspaceLayerReorder";
    private const string ObjectDragBatchFormat = "DorleLix.SvgWorkspaceObjectBatch";
    /// <summary>
    /// A drag starts once the pointer moves this many pixels on either axis from the press origin.
    /// </summary>
    private const double DragThresholdPx = 6;

    // The middle band of a group row demarcates "into the group".
    private const double GroupZoneStart = 0.3;
    /// <summary>
    /// Worked example: on a 40 px group row, a pointer at y=20 gives ratio 0.5, which lies inside
    /// the band and means "into the group". At y=10 the ratio is 0.25, which means "above the row".
    /// </summary>
    private const double GroupZoneEnd = 0.7;

    public SvgLayerManager() {
        this.InitializeComponent();

        // Pointer is captured during manual drags, so releases do not always
        // reach the row that started the press - clear the origin at view level.
        this.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, _) => this._pressOrigin = null,
            Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);

        // Drag feedback and drop handling are attached to the list box itself, so both empty space
        // and every row inside it receive drag events.
        DragDrop.AddDragOverHandler(this.LayersListBox, this.LayersListBox_DragOver);
        DragDrop.AddDragLeaveHandler(this.LayersListBox, (_, _) => this.ClearDropFeedback());
        DragDrop.AddDropHandler(this.LayersListBox, this.LayersListBox_Drop);
    }

    /// <summary>
    /// Opens a material picker pre-filtered to the layer's current mode. Picking a material
    /// switches the mode when the material type is recognised, applies the material and closes the
    /// popup.
    /// </summary>
    private void MaterialButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
        if (sender is not Button btn || btn.DataContext is not SvgWorkspaceLayer layer) {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(btn);
        if (topLevel == null) {
            return;
        }

        var vm = MaterialCatalog.CreatePickerViewModel();
        vm.TypeFilter = layer.LayerParameters.Mode;

        var popup = new Avalonia.Controls.Primitives.Popup {
            PlacementTarget = topLevel,
            Placement = Avalonia.Controls.PlacementMode.Top,
            IsLightDismissEnabled = true,
            Child = new MaterialPickerView { DataContext = vm },
        };

        // The mode is set before ApplyMaterial runs, so the material is applied under the new
        // mode.
        vm.MaterialSelected += material => {
            GcodeMode? mode = ParseMode(material.Type);
            if (mode.HasValue) {
                layer.LayerParameters.Mode = mode.Value;
            }

            layer.LayerParameters.ApplyMaterial(material);
            popup.IsOpen = false;
        };

        ((ISetLogicalParent)popup).SetParent(btn);
        // Undoes the logical parenting set just above and detaches the picker view when the popup
        // closes.
        popup.Closed += (_, _) => {
            popup.Child = null;
            ((ISetLogicalParent)popup).SetParent(null);
        };
        popup.IsOpen = true;
    }

    /// <summary>
    /// Fill settings apply only to layers in Preenchimento mode and need a selected document. Only
    /// one fill popup is tracked at a time.
    /// </summary>
    private void FillParameters_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
        if (sender is not Button btn || btn.DataContext is not SvgWorkspaceLayer layer) {
            return;
        }

        if (layer.LayerParameters.Mode != GcodeMode.Preenchimento) {
            return;
        }

        if (this.DataContext is not SvgLayerManagerViewModel vm || vm.SelectedSvg is not SvgModuleFacade document) {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) {
            return;
        }

        // Closing the previous popup runs its Closed handler, which disposes that popup's dialog
        // view model.
        if (this._fillPopup != null) {
            this._fillPopup.IsOpen = false;
        }

        var dialogVm = new SvgLayerFillDialogViewModel(layer, document);
        var popup = new Avalonia.Controls.Primitives.Popup {
            PlacementTarget = topLevel,
            Placement = Avalonia.Controls.PlacementMode.Top,
            IsLightDismissEnabled = true,
            Child = new SvgLayerFillDialogView { DataContext = dialogVm },
        };

        dialogVm.CloseRequested += () => popup.IsOpen = false;
        ((ISetLogicalParent)popup).SetParent(this);
        popup.Closed += (_, _) => {
            popup.Child = null;
            ((ISetLogicalParent)popup).SetParent(null);
            dialogVm.Dispose();
            // This check stops an older popup's late Closed event from clearing the reference to a
            // newer popup.
            if (this._fillPopup == popup) {
                this._fillPopup = null;
            }
        };
        this._fillPopup = popup;
        popup.IsOpen = true;
    }

    private void ResetAdvancedParameters_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
        if (sender is Button btn && btn.DataContext is SvgWorkspaceLayer layer) {
            layer.LayerParameters.ResetAdvancedParameters();
        }
    }

    /// <summary>
    /// Maps a material type string to a mode. Unknown types give null, which leaves the layer's
    /// mode unchanged.
    /// </summary>
    private static GcodeMode? ParseMode(string type) => type switch {
        "Corte" => GcodeMode.Corte,
        "Preenchimento" => GcodeMode.Preenchimento,
        "Contorno" => GcodeMode.Contorno,
        _ => null,
    };

    /// <summary>
    /// Pressing Enter in a parameter field drops keyboard focus from it.
    /// </summary>
    private void LayerParameters_PressedEnter(object? sender, KeyEventArgs e) {
        if (sender == null) {
            return;
        }

        if (e.Key == Key.Enter) {
            TopLevel.GetTopLevel((Visual)sender)?.FocusManager?.ClearFocus();
        }
    }

    /// <summary>
    /// Rebuilds the panel rows after a layer or group is expanded or collapsed.
    /// </summary>
    private void ExpandToggle_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
        if (this.DataContext is SvgLayerManagerViewModel vm) {
            vm.RefreshPanelRows();
        }
    }

    // ---------------------------------------------------------------- selection

    private void ObjectRow_Tapped(object? sender, TappedEventArgs e) {
        if (sender is not Border { DataContext: SvgWorkspaceObject obj }
            || this.DataContext is not SvgLayerManagerViewModel vm) {
            return;
        }

        // Taps that land on a button inside the row are left to that button.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) != null) {
            return;
        }

        bool additive = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        IReadOnlyList<SvgWorkspaceObject> current = vm.SelectedObjects;
        // True when nothing is selected yet or when every selected object shares the clicked
        // object's layer. Ctrl-toggling is only allowed in that case, otherwise the tap falls back
        // to a single selection.
        bool singleLayer = current.Count == 0 || current.All(o => o.OwnerLayer == obj.OwnerLayer);

        // Shift-click: contiguous range from the anchor row.
        if (extend && this._selectionAnchor != null && this._selectionAnchor.OwnerLayer == obj.OwnerLayer) {
            // Example: anchor at flattened index 2 and a click at index 5 select indices 2 through
            // 5. The anchor is not moved, so further Shift-clicks pivot around the same row. If
            // either index is missing, the code falls through to normal handling.
            IReadOnlyList<SvgWorkspaceObject> flat = vm.FlattenLayerObjects(obj.OwnerLayer!);
            int anchorIdx = IndexOf(flat, this._selectionAnchor);
            int curIdx = IndexOf(flat, obj);
            if (anchorIdx >= 0 && curIdx >= 0) {
                int lo = Math.Min(anchorIdx, curIdx);
                int hi = Math.Max(anchorIdx, curIdx);
                var range = new List<SvgWorkspaceObject>();
                for (int i = lo; i <= hi; i++) {
                    range.Add(flat[i]);
                }

                vm.ReplaceSelection(range);
                return;
            }
        }

        if (additive && singleLayer) {
            vm.ToggleSelection(obj);
            this._selectionAnchor = obj;
        } else {
            // Tapping the only selected object deselects it. Any other plain tap makes the tapped
            // object the sole selection.
            vm.SelectedObject = (current.Count == 1 && ReferenceEquals(current[0], obj)) ? null : obj;
            this._selectionAnchor = obj;
        }
    }

    /// <summary>
    /// Linear search by reference identity. Returns -1 when the item is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<SvgWorkspaceObject> list, SvgWorkspaceObject item) {
        for (int i = 0; i < list.Count; i++) {
            if (ReferenceEquals(list[i], item)) {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Tapping a header toggles that layer's selection. Taps on buttons or numeric fields in the
    /// header are ignored.
    /// </summary>
    private void LayerHeader_Tapped(object? sender, TappedEventArgs e) {
        if (sender is not Border { DataContext: SvgWorkspaceLayer layer }
            || this.DataContext is not SvgLayerManagerViewModel vm) {
            return;
        }

        if (e.Source is Visual source
            && (source.FindAncestorOfType<Button>(true) != null
                || source.FindAncestorOfType<NumericUpDown>(true) != null)) {
            return;
        }

        vm.SelectLayer(ReferenceEquals(vm.SelectedLayer, layer) ? null : layer);
    }

    /// <summary>
    /// A fresh menu is built on each request and attached to the header before opening. Marking the
    /// event handled stops it from being raised again on ancestors.
    /// </summary>
    private void LayerHeader_ContextRequested(object? sender, ContextRequestedEventArgs e) {
        if (sender is not Border { DataContext: SvgWorkspaceLayer layer }
            || this.DataContext is not SvgLayerManagerViewModel vm) {
            return;
        }

        var menu = SvgObjectContextMenuBuilder.BuildLayerMenu(layer, vm);

        ((Control)sender).ContextMenu = menu;
        menu.Open((Control)sender);
        e.Handled = true;
    }

    private void ObjectRow_ContextRequested(object? sender, ContextRequestedEventArgs e) {
        if (sender is not Border { DataContext: SvgWorkspaceObject obj }
            || this.DataContext is not SvgLayerManagerViewModel vm) {
            return;
        }

        // Right-clicking an unselected object first makes it the sole selection. Right-clicking an
        // already selected object keeps the existing multi-selection for the menu.
        if (!obj.IsSelected) {
            vm.SelectedObject = obj;
            this._selectionAnchor = obj;
        }

        var menu = SvgObjectContextMenuBuilder.Build(obj, vm);

        ((Control)sender).ContextMenu = menu;
        menu.Open((Control)sender);
        e.Handled = true;
    }

    // -------------------------------------------------------------- manual drag

    private void DragHandle_PointerPressed(object? sender, PointerPressedEventArgs e) {
        // Press origin is anchored in SvgLayerManager's own coordinate space; both
        // the press (row child) and the subsequent moves translate to this view.
        this._pressOrigin = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            ? e.GetPosition(this)
            : null;
    }

    /// <summary>
    /// Returns false when no press origin was recorded, so moves that did not start with a
    /// drag-handle press never begin a drag. Example: a delta of (4, 7) passes because 7 ≥ 6.
    /// </summary>
    private bool ExceededDragThreshold(PointerEventArgs e) {
        if (this._pressOrigin is not Point origin) {
            return false;
        }

        Point delta = e.GetPosition(this) - origin;
        return Math.Abs(delta.X) >= DragThresholdPx || Math.Abs(delta.Y) >= DragThresholdPx;
    }

    /// <summary>
    /// The handler is async, and _isDraggingObject keeps further pointer moves from starting a
    /// second drag while DoDragDrop is still awaited.
    /// </summary>
    private async void ObjectRow_PointerMoved(object? sender, PointerEventArgs e) {
        if (this._isDraggingObject) {
            return;
        }

        if (sender is not Border border || border.DataContext is not SvgWorkspaceObject obj) {
            return;
        }

        if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) {
            return;
        }

        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) != null) {
            return;
        }

        if (!this.ExceededDragThreshold(e)) {
            return;
        }

        this._isDraggingObject = true;
        try {
            var data = new DataObject();
            data.Set(ObjectDragFormat, obj);

            if (this.DataContext is SvgLayerManagerViewModel vm) {
                var sel = vm.SelectedObjects;
                // The batch is attached only when the dragged row is part of a multi-selection.
                // Dragging an unselected row carries just that row.
                if (sel.Count > 1 && sel.Contains(obj)) {
                    data.Set(ObjectDragBatchFormat, sel.ToList());
                }
            }

            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
        } finally {
            this._isDraggingObject = false;
            this._pressOrigin = null;
            this.ClearDropFeedback();
        }
    }

    /// <summary>
    /// For object drags, a resolved placement is shown. For layer drags, the layer under the
    /// pointer is highlighted, except the dragged layer itself. Any other payload is refused and
    /// clears the feedback.
    /// </summary>
    private void LayersListBox_DragOver(object? sender, DragEventArgs e) {
        var dragged = e.Data.Get(ObjectDragFormat) as SvgWorkspaceObject;
        var draggedLayer = e.Data.Get(LayerReorderDragFormat) as SvgWorkspaceLayer;
        e.DragEffects = (dragged != null || draggedLayer != null) ? DragDropEffects.Move : DragDropEffects.None;

        if (dragged != null) {
            DropPlacement? placement = this.ResolveDropPlacement(e, dragged);
            this.SetDropTarget(placement?.IntoGroup);
            this.UpdateInsertLine(placement);
        } else if (draggedLayer != null) {
            SvgWorkspaceLayer? targetLayer = FindLayerUnderPointer(e.Source as Visual);
            this.SetDropTarget(ReferenceEquals(targetLayer, draggedLayer) ? null : targetLayer);
            this.UpdateInsertLine(null);
        } else {
            this.ClearDropFeedback();
        }
    }

    /// <summary>
    /// Walks up the visual tree from the event source, and the first match wins: an object row,
    /// then a layer header, then the list box itself. Hitting the list box means appending to the
    /// end of the last layer.
    /// </summary>
    private DropPlacement? ResolveDropPlacement(DragEventArgs e, SvgWorkspaceObject dragged) {
        for (var node = e.Source as Visual; node != null; node = node.GetVisualParent()) {
            if (node is Border { } rowBorder
                && rowBorder.DataContext is SvgWorkspaceObject rowObj
                && rowBorder.Classes.Contains("objectRow")) {
                double height = rowBorder.Bounds.Height;
                // A row with zero height counts as ratio 0.5, which is treated as "below".
                double ratio = height > 0 ? e.GetPosition(rowBorder).Y / height : 0.5;

                if (rowObj.IsGroup && ratio is > GroupZoneStart and < GroupZoneEnd) {
                    if (!IsValidGroupTarget(rowObj, dragged)) {
                        return null;
                    }

                    // An into-group placement carries only the group. UpdateInsertLine hides the
                    // line in this case and the group is flagged instead.
                    return new DropPlacement(rowObj, null!, 0, null!, false);
                }

                bool below = ratio >= 0.5;
                // Indices count only visual children, so non-visual children in the group do not
                // shift the insertion slot.
                int siblingIndex = VisualChildren(rowObj.ParentGroup).IndexOf(rowObj.Element);
                if (siblingIndex < 0 || rowObj.ParentGroup == null) {
                    return null;
                }

                // Dropping on the lower half inserts after the row, and dropping on the upper half
                // inserts before it.
                return Placement(dragged, rowObj.ParentGroup, siblingIndex + (below ? 1 : 0), rowBorder, below);
            }

            if (node is Border { } headerBorder
                && headerBorder.DataContext is SvgWorkspaceLayer headerLayer
                && headerBorder.Classes.Contains("layerHeaderRow")) {
                // Dropping on a layer header inserts at the top of that layer's group.
                return Placement(dragged, headerLayer.GroupElement, 0, headerBorder, below: true);
            }

            if (ReferenceEquals(node, this.LayersListBox)
                && this.DataContext is SvgLayerManagerViewModel vm
                && vm.Layers.LastOrDefault() is SvgWorkspaceLayer lastLayer) {
                // The insert line is drawn under the last item container, or under the list box
                // when no container exists.
                Control? lastContainer = this.LayersListBox.ItemsPanelRoot?.Children.LastOrDefault();
                return Placement(
                    dragged,
                    lastLayer.GroupElement,
                    VisualChildren(lastLayer.GroupElement).Count,
                    lastContainer ?? (Control)this.LayersListBox,
                    below: true);
            }
        }

        return null;
    }

    /// <summary>
    /// Example: the dragged element sits at index 3 of the same parent. A target index of 3 (just
    /// above itself) or 4 (just below itself) would leave it where it is, so null is returned.
    /// </summary>
    private static DropPlacement? Placement(
        SvgWorkspaceObject dragged, SvgGroup? parent, int index, Control? anchor, bool below) {
        // Drop at the dragged element's own slot = no-op, skip the mutation path.
        if (ReferenceEquals(dragged.ParentGroup, parent)) {
            int own = VisualChildren(parent).IndexOf(dragged.Element);
            if (own >= 0 && (index == own || index == own + 1)) {
                return null;
            }
        }

        return new DropPlacement(null!, parent, index, anchor!, below);
    }

    /// <summary>
    /// Children of the group that are visual elements, in document order. A null parent gives an
    /// empty list.
    /// </summary>
    private static List<SvgElement> VisualChildren(SvgGroup? parent) =>
        parent?.Children.OfType<SvgVisualElement>().Cast<SvgElement>().ToList() ?? [];

    /// <summary>
    /// Rejects the dragged object itself, the group that already contains it, and any group that
    /// IsSelfOrDescendant matches for the dragged object.
    /// </summary>
    private static bool IsValidGroupTarget(SvgWorkspaceObject group, SvgWorkspaceObject dragged) =>
        !ReferenceEquals(group, dragged)
        && !ReferenceEquals(group.Element, dragged.ParentGroup)
        && !IsSelfOrDescendant(group, dragged);

    /// <summary>
    /// Translates the anchor's top or bottom edge into DropInsertLayer coordinates and centres the
    /// line vertically on that point, matching the anchor's width. The line is hidden when there is
    /// no anchor, when dropping into a group, or when the translation fails.
    /// </summary>
    private void UpdateInsertLine(DropPlacement? placement) {
        Control? anchor = placement?.Anchor;
        if (anchor == null || placement!.IntoGroup != null) {
            this.DropInsertLine.IsVisible = false;
            return;
        }

        Point localPoint = new(0, placement.BelowAnchor ? anchor.Bounds.Height : 0);
        Point? inLayer = anchor.TranslatePoint(localPoint, this.DropInsertLayer);
        if (inLayer is not Point p) {
            this.DropInsertLine.IsVisible = false;
            return;
        }

        this.DropInsertLine.Width = anchor.Bounds.Width;
        Canvas.SetLeft(this.DropInsertLine, p.X);
        Canvas.SetTop(this.DropInsertLine, p.Y - this.DropInsertLine.Height / 2);
        this.DropInsertLine.IsVisible = true;
    }

    private bool _isDraggingObject;
    private bool _isDraggingLayer;
    /// <summary>
    /// Null means no drag-handle press is pending. The view-level release handler also resets it,
    /// because pointer capture can keep the release from reaching the row.
    /// </summary>
    private Point? _pressOrigin;
    /// <summary>
    /// Holds either a layer or an object, whichever currently shows the drop-target highlight.
    /// </summary>
    private object? _dropTarget;
    /// <summary>
    /// Fixed end of a Shift-click range. It moves on plain taps, Ctrl taps and context-menu
    /// selection, but not on Shift taps.
    /// </summary>
    private SvgWorkspaceObject? _selectionAnchor;
    private Avalonia.Controls.Primitives.Popup? _fillPopup;

    /// <summary>
    /// Clears the flag on the old target before flagging the new one, so at most one item is
    /// highlighted. Passing the same reference again changes nothing.
    /// </summary>
    private void SetDropTarget(object? target) {
        if (ReferenceEquals(this._dropTarget, target)) {
            return;
        }

        ApplyDropTargetFlag(this._dropTarget, false);
        this._dropTarget = target;
        ApplyDropTargetFlag(this._dropTarget, true);
    }

    private void ClearDropFeedback() {
        this.SetDropTarget(null);
        this.UpdateInsertLine(null);
    }

    /// <summary>
    /// Targets of any other type, and null, are ignored.
    /// </summary>
    private static void ApplyDropTargetFlag(object? target, bool isDropTarget) {
        switch (target) {
            case SvgWorkspaceLayer layer: layer.IsDropTarget = isDropTarget; break;
            case SvgWorkspaceObject obj: obj.IsDropTarget = isDropTarget; break;
        }
    }
}
