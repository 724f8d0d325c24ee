/*
 * Implements drag-to-reorder for a horizontal strip of evenly spaced layer bars. Pressing a bar
 * while the layer manager is in reordering mode starts a drag, and a ghost control follows the
 * pointer along the strip. The dragged layer moves in the manager's draft list whenever the ghost
 * crosses into another slot. Slot geometry is measured once per press from the first two item
 * containers, and LayerReorderGeometry turns a pointer position into a clamped left edge and a
 * slot index. Release or loss of capture ends the drag through Finish, and _dragged is the drag
 * state shared by every handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace
{
    internal sealed class LayerReorderBarController
    {
        private readonly ItemsControl _items;
        /// <summary>
        /// All X positions, for both slots and pointer, are measured in this visual's coordinates.
        /// </summary>
        private readonly Visual _space;
        private readonly Control _ghost;
        private readonly Func<SvgLayerManagerViewModel?> _layerManager;
        /// <summary>
        /// Non-null exactly while a drag is in progress; move and release ignore input otherwise.
        /// </summary>
        private SvgWorkspaceLayer? _dragged;
        /// <summary>
        /// Distance from the bar's left edge to the press point, so the ghost keeps the same grip
        /// instead of jumping its left edge to the pointer.
        /// </summary>
        private double _grabOffset;
        private double _firstSlotLeft;
        private double _slotPitch;

        public LayerReorderBarController(
            ItemsControl items,
            Visual space,
            Control ghost,
            Func<SvgLayerManagerViewModel?> layerManager)
        {
            _items = items;
            _space = space;
            _ghost = ghost;
            _layerManager = layerManager;

            // Tunneling: o press é capturado aqui antes de chegar ao container do item.
            items.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            // Move and release keep reaching the items control because the press captures the
            // pointer to it.
            items.PointerMoved += OnPointerMoved;
            items.PointerReleased += OnPointerReleased;
            items.PointerCaptureLost += OnPointerCaptureLost;
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var vm = _layerManager();
            if (vm is null || !vm.IsReorderingLayers)
            {
                return;
            }
            if (!e.GetCurrentPoint(_items).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // The pressed element's DataContext identifies the layer; presses on anything else
            // fall through unhandled.
            if ((e.Source as StyledElement)?.DataContext is not SvgWorkspaceLayer layer)
            {
                return;
            }
            // The press is left alone unless the container exists, slots can be measured and the
            // bar's position can be translated.
            if (_items.ContainerFromItem(layer) is not Control container
                || !TryMeasureSlots(out var firstLeft, out var pitch)
                || container.TranslatePoint(default, _space) is not { } slotTopLeft)
            {
                return;
            }

            _firstSlotLeft = firstLeft;
            _slotPitch = pitch;
            // Example: pointer at X=130 and bar left edge at 100 give a grab offset of 30.
            _grabOffset = e.GetPosition(_space).X - slotTopLeft.X;
            _dragged = layer;
            vm.BeginLayerDrag(layer);
            Canvas.SetLeft(_ghost, slotTopLeft.X);
            // Capture keeps moves arriving when the pointer leaves the strip; Handled stops the
            // item container from treating the press as a click.
            e.Pointer.Capture(_items);
            e.Handled = true;
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (_dragged is not { } layer)
            {
                return;
            }
            var vm = _layerManager();
            if (vm is null)
            {
                return;
            }

            int count = vm.ReorderDraftLayers.Count;
            double left = LayerReorderGeometry.ClampLeft(
                e.GetPosition(_space).X - _grabOffset, _firstSlotLeft, _slotPitch, count);
            Canvas.SetLeft(_ghost, left);

            // MoveDraftLayer is called only when the slot actually changes, not on every pointer
            // move.
            int targetIndex = LayerReorderGeometry.SlotAt(left, _firstSlotLeft, _slotPitch, count);
            if (targetIndex != vm.DraftIndexOf(layer))
            {
                vm.MoveDraftLayer(layer, targetIndex);
            }
            e.Handled = true;
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_dragged is null)
            {
                return;
            }
            // Finish runs before capture is released, so the capture-lost handler that follows
            // finds _dragged null and does not finish twice.
            Finish();
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        // O Capture acaba de ser liberado (caminho feliz no Release, ou roubado por algo).
        // Sem isto o controller ficava preso em modo arrasto para sempre.
        private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            if (_dragged is not null)
            {
                Finish();
            }
        }

        private void Finish()
        {
            // State is cleared first, so later pointer events are ignored even if the manager is
            // gone.
            _dragged = null;
            _layerManager()?.EndLayerDrag();
        }

        /// <summary>Medido a cada arrasto: posição do 1º slot e distância entre slots vizinhos.</summary>
        private bool TryMeasureSlots(out double firstLeft, out double pitch)
        {
            // Zeroed so the out values are defined on every failure path.
            firstLeft = pitch = 0;
            if (_items.ContainerFromIndex(0) is not { } first
                || _items.ContainerFromIndex(1) is not { } second
                || first.TranslatePoint(default, _space) is not { } a
                || second.TranslatePoint(default, _space) is not { } b)
            {
                return false;
            }
            firstLeft = a.X;
            pitch = b.X - a.X;
            // Fewer than two realized containers, or bars not laid out left to right, means no
            // measurement and no drag.
            return pitch > 0;
        }
    }

    /// <summary>
    /// Índice-alvo da faixa de reordenação (barras iguais e lado a lado): posição do canto esquerdo
    /// da camada arrastada vira slot = strip + índice × (largura + espaçamento), com arredondamento
    /// no ponto de cruzamento entre dois slots.
    /// </summary>
    public static class LayerReorderGeometry
    {
        public static int SlotAt(double left, double firstSlotLeft, double slotPitch, int count)
        {
            if (count <= 0 || slotPitch <= 0)
            {
                return 0;
            }
            // Example: first slot at 10 and pitch 50; left 84 gives 1.48, so slot 1; left 85 gives
            // exactly 1.5, rounded away from zero to slot 2.
            int index = (int)Math.Round((left - firstSlotLeft) / slotPitch, MidpointRounding.AwayFromZero);
            // Positions before the first slot or past the last map to the end slots.
            return Math.Clamp(index, 0, count - 1);
        }

        /// <summary>O ghost acompanha o mouse, mas nunca sai da faixa (1º slot … último).</summary>
        public static double ClampLeft(double left, double firstSlotLeft, double slotPitch, int count)
        {
            if (count <= 0)
            {
                return firstSlotLeft;
            }
            // Example: four slots, first at 10 and pitch 50, give a maximum left of 160.
            double maxLeft = firstSlotLeft + (count - 1) * slotPitch;
            return Math.Clamp(left, firstSlotLeft, maxLeft);
        }
    }
}
