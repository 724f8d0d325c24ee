/*
 * Handles drag and drop in the layer list. A layer row starts a drag once the left button is held
 * past the drag threshold. The list's drop handler either moves workspace objects (into a group or
 * to an index under a parent) or reorders a layer against the layer under the pointer, through the
 * view model. Drag flags and the press origin are reset after each drag, and drop feedback is
 * cleared on drop, on leave and when a drag ends.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using Svg;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

public partial class SvgLayerManager
{
    private void LayersListBox_Drop(object? sender, DragEventArgs e)
    {
        if (DataContext is not SvgLayerManagerViewModel viewModel)
        {
            ClearDropFeedback();
            return;
        }

        if (e.Data.Get(ObjectDragFormat) is SvgWorkspaceObject draggedObject)
        {
            var dropPlacement = ResolveDropPlacement(e, draggedObject);
            ClearDropFeedback();
            // A multi-object drag carries its own list. Without that list, only the single dragged
            // object moves.
            var movedObjects = e.Data.Get(ObjectDragBatchFormat) as List<SvgWorkspaceObject>
                               ?? new List<SvgWorkspaceObject> { draggedObject };
            // A group target wins over a parent and index. If the placement has neither, the drop
            // is left unhandled.
            if (dropPlacement?.IntoGroup is { } groupTarget)
            {
                viewModel.MoveObjectsToGroup(movedObjects, groupTarget);
                e.Handled = true;
                return;
            }

            if (dropPlacement?.Parent is { } parent)
            {
                viewModel.MoveObjectsToPosition(movedObjects, parent, dropPlacement.Index);
                e.Handled = true;
            }

            return;
        }

        ClearDropFeedback();
        if (e.Data.Get(LayerReorderDragFormat) is SvgWorkspaceLayer draggedLayer)
        {
            var targetLayer = FindLayerUnderPointer(e.Source as Visual);
            // Dropping a layer outside any row, or onto itself, does nothing.
            if (targetLayer is null || ReferenceEquals(targetLayer, draggedLayer))
            {
                return;
            }

            viewModel.ReorderLayer(draggedLayer, targetLayer);
            e.Handled = true;
        }
    }

    private async void LayerRow_PointerMoved(object? sender, PointerEventArgs e)
    {
        // Either flag blocks a second drag from starting while one is still awaited.
        if (_isDraggingLayer || _isDraggingObject)
        {
            return;
        }

        if (sender is not Control control || control.DataContext is not SvgWorkspaceLayer layer)
        {
            return;
        }

        // 与对象行一致：必须「按下左键 + 指针位移超过系统拖拽门限」，略晃一下仅由 Release 折叠/展开。
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (!ExceededDragThreshold(e))
        {
            return;
        }

        // The flag is set before the await, so further move events during the drag return early.
        _isDraggingLayer = true;
        try
        {
            var dataObject = new DataObject();
            dataObject.Set(LayerReorderDragFormat, layer);
            await DragDrop.DoDragDrop(e, dataObject, DragDropEffects.Move);
        }
        finally
        {
            // Runs even if the drag throws, so the next press can start a fresh drag.
            _isDraggingLayer = false;
            _pressOrigin = null;
            ClearDropFeedback();
        }
    }

    private static SvgWorkspaceLayer? FindLayerUnderPointer(Visual? source)
    {
        // Walks up from the hit visual; the first control bound to a layer or an object decides.
        // An object row maps to its OwnerLayer, so dropping on an object reorders against that
        // object's layer.
        for (var visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is Control { DataContext: SvgWorkspaceLayer targetLayer })
            {
                return targetLayer;
            }

            if (visual is Control { DataContext: SvgWorkspaceObject targetObject })
            {
                return targetObject.OwnerLayer;
            }
        }

        return null;
    }

    private static bool IsSelfOrDescendant(SvgWorkspaceObject target, SvgWorkspaceObject dragged)
    {
        // Returns true when dragged is the target itself or one of its SVG ancestors.
        for (SvgElement? element = target.Element; element is not null; element = element.Parent)
        {
            if (ReferenceEquals(element, dragged.Element))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the press origin, so a later move without a new press cannot pass the drag threshold
    /// from a stale point.
    /// </summary>
    private void Row_PointerReleased(object? sender, PointerReleasedEventArgs e) => _pressOrigin = null;

    private void LayersListBox_DragLeave(object? sender, DragEventArgs e) => ClearDropFeedback();
}
