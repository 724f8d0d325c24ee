/*
 * Builds Avalonia context menus for SVG objects on the canvas, for the empty canvas background and
 * for a layer. Build reads the layer manager's selected objects into a list when the menu is
 * built. Every item's handler then acts on that list, and labels and enabled states come from the
 * selection and the manager's flags. Copy and paste use caller-supplied delegates when they are
 * given and otherwise call the manager directly. Trace, convert, node editing and boolean
 * operations appear only when the caller passes their actions. All three builders share
 * BuildPasteItem, so the paste entry looks and falls back the same way in each menu.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

/// <summary>
/// Constrói o menu de contexto de um objeto SVG com base na seleção atual do <see cref="SvgLayerManagerViewModel"/>.
/// Reutilizado tanto pelo gerenciador de camadas quanto pelo canvas, oferecendo
/// as mesmas operações nos dois pontos de acesso.
/// </summary>
public static class SvgObjectContextMenuBuilder
{
    /// <summary>
    /// Each optional feature takes a pair of arguments: the action decides whether its item exists,
    /// and the bool decides whether that item is enabled. Passing an action with a false flag
    /// therefore shows a greyed-out item.
    /// </summary>
    public static ContextMenu Build(
        SvgWorkspaceObject obj,
        SvgLayerManagerViewModel layerManager,
        Action? copyAction = null,
        Func<System.Threading.Tasks.Task>? pasteAction = null,
        bool canTraceImage = false,
        Action? traceImageAction = null,
        bool canEditNodes = false,
        Action? editNodesAction = null,
        bool canApplyBooleanOperation = false,
        Action<SvgBooleanOperation>? booleanOperationAction = null,
        bool canConvertToPath = false,
        Action? convertToPathAction = null)
    {
        // Taking the list here fixes which objects the handlers act on to the selection at the
        // moment the menu opens. A later change in the manager's selection does not change what a
        // click affects.
        var selection = layerManager.SelectedObjects.ToList();
        var menu = new ContextMenu();

        var copyItem = new MenuItem
        {
            Header = selection.Count > 1 ? "Copiar objetos" : "Copiar objeto",
            InputGesture = new KeyGesture(Key.C, KeyModifiers.Control),
            IsEnabled = layerManager.CanCopySelection,
        };
        // When copyAction is supplied it replaces CopySelection entirely, and the manager's copy
        // is not also called.
        copyItem.Click += (_, _) =>
        {
            if (copyAction != null)
                copyAction();
            else
                layerManager.CopySelection();
        };
        menu.Items.Add(copyItem);
        menu.Items.Add(BuildPasteItem(layerManager, pasteAction, layerManager.CanPaste));

        // This separator is added only when at least one optional item will follow the paste
        // entry. With no optional actions, the separator added after this block is the only one
        // that follows paste.
        if (traceImageAction != null
            || editNodesAction != null
            || booleanOperationAction != null
            || convertToPathAction != null
          )
        {
            menu.Items.Add(new Separator());
        }

        // --- Vetorização ---
        if (traceImageAction != null)
        {
            var traceItem = new MenuItem
            {
                Header = "Vetorizar",
                IsEnabled = canTraceImage,
            };
            traceItem.Click += (_, _) => traceImageAction();
            menu.Items.Add(traceItem);
        }

        // --- Converter em caminho ---
        if (convertToPathAction != null)
        {
            var convertItem = new MenuItem
            {
                Header = "Converter em caminho",
                IsEnabled = canConvertToPath,
            };
            convertItem.Click += (_, _) => convertToPathAction();
            menu.Items.Add(convertItem);
        }

        // --- Edição de nós ---
        if (editNodesAction != null)
        {
            var nodesItem = new MenuItem
            {
                Header = "Editar nós",
                InputGesture = new KeyGesture(Key.N, KeyModifiers.None),
                IsEnabled = canEditNodes,
            };
            nodesItem.Click += (_, _) => editNodesAction();
            menu.Items.Add(nodesItem);
        }

        // --- Operações booleanas ---
        if (booleanOperationAction != null)
        {
            var booleanItem = new MenuItem
            {
                Header = "Combinar formas",
                IsEnabled = canApplyBooleanOperation,
            };
            (string label, SvgBooleanOperation op)[] booleanOps =
            [
                ("União", SvgBooleanOperation.Union),
                ("Subtração (de baixo menos as de cima)", SvgBooleanOperation.Difference),
                ("Interseção", SvgBooleanOperation.Intersection),
            ];
            // Each submenu entry's handler captures its own operation value, so clicking
            // "Interseção" passes Intersection to booleanOperationAction. The parent item's
            // IsEnabled flag gates the whole submenu.
            foreach (var (label, op) in booleanOps)
            {
                var chosen = op;
                var itemOp = new MenuItem { Header = label };
                itemOp.Click += (_, _) => booleanOperationAction(chosen);
                booleanItem.Items.Add(itemOp);
            }
            menu.Items.Add(booleanItem);
        }
        menu.Items.Add(new Separator());
        // --- Bloqueio ---

        var anyUnlocked = selection.All(o => o.EffectiveIsLocked);
        var lockItem = new MenuItem
        {
            Header = anyUnlocked
                 ? selection.Count > 1 ? "Desbloquear objetos" : "Desbloquear objeto"
                : selection.Count > 1 ? "Bloquear objetos" : "Bloquear objeto",
        };
        // ToggleObjectsLock receives the whole snapshot whichever label was shown.
        lockItem.Click += (_, _) => layerManager.ToggleObjectsLock(selection);
        menu.Items.Add(lockItem);
        menu.Items.Add(new Separator());
        // --- Agrupamento ---
        var groupItem = new MenuItem
        {
            Header = "Agrupar",
            InputGesture = new KeyGesture(Key.G, KeyModifiers.Control),
            IsEnabled = layerManager.CanGroupSelection,
        };
        groupItem.Click += (_, _) => layerManager.GroupSelection();
        menu.Items.Add(groupItem);

        var ungroupItem = new MenuItem
        {
            Header = "Desagrupar",
            InputGesture = new KeyGesture(Key.G, KeyModifiers.Control | KeyModifiers.Shift),
            IsEnabled = layerManager.CanUngroupSelection,
        };
        ungroupItem.Click += (_, _) => layerManager.UngroupSelection();
        menu.Items.Add(ungroupItem);
        menu.Items.Add(new Separator());

        // --- Posição na camada ---
        var bringToFrontItem = new MenuItem
        {
            Header = selection.Count > 1 ? "Trazer objetos para frente" : "Trazer para frente",
            IsEnabled = selection.Any(o => !o.EffectiveIsLocked),
        };
        bringToFrontItem.Click += (_, _) => layerManager.BringToFront(selection);
        menu.Items.Add(bringToFrontItem);

        var sendToBackItem = new MenuItem
        {
            Header = selection.Count > 1 ? "Enviar objetos para trás" : "Enviar para trás",
            IsEnabled = selection.Any(o => !o.EffectiveIsLocked),
        };
        sendToBackItem.Click += (_, _) => layerManager.SendToBack(selection);
        menu.Items.Add(sendToBackItem);
        menu.Items.Add(new Separator());
        // --- Mover para outra camada ---
        var distinctLayers = selection.Select(o => o.OwnerLayer).Distinct().ToList();
        // A common layer exists only when every selected object has the same OwnerLayer. Objects
        // in layers A and A give A, which is then left out of the targets. Objects in A and B, or
        // an empty selection, give null, so every layer is listed.
        SvgWorkspaceLayer? commonLayer = distinctLayers.Count == 1 ? distinctLayers[0] : null;

        var moveToLayerMenu = new MenuItem { Header = "Mover para camada" };
        // Each handler captures its own targetLayer and moves the whole snapshot there.
        foreach (var targetLayer in layerManager.Layers.Where(l => l != commonLayer))
        {
            var moveItem = new MenuItem { Header = $"Camada {targetLayer.DisplayLabel}" };
            moveItem.Click += (_, _) => { layerManager.MoveObjectsToLayer(selection, targetLayer); };
            moveToLayerMenu.Items.Add(moveItem);
        }

        // The submenu is disabled when no target is left, for example when the manager has one
        // layer and the whole selection is already in it.
        moveToLayerMenu.IsEnabled = moveToLayerMenu.Items.Count > 0;
        menu.Items.Add(moveToLayerMenu);

        // The entry is added only if at least one selected object has a ParentObject, but
        // MoveObjectsOutOfGroup receives the full selection.
        if (selection.Any(o => o.ParentObject != null))
        {
            var removeFromGroupItem = new MenuItem { Header = "Remover do grupo" };
            removeFromGroupItem.Click += (_, _) => layerManager.MoveObjectsOutOfGroup(selection);
            menu.Items.Add(removeFromGroupItem);
        }
        menu.Items.Add(new Separator());

        // --- Excluir ---
        var deleteItem = new MenuItem
        {
            Header = selection.Count > 1 ? "Excluir objetos" : "Excluir objeto",
            IsEnabled = selection.Any(o => !o.EffectiveIsLocked),
        };
        deleteItem.Click += (_, _) => layerManager.DeleteObjects(selection);
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// Menu de contexto do fundo do canvas, sem seleção. Oferece apenas 'Colar'.
    /// </summary>
    public static ContextMenu BuildCanvasMenu(SvgLayerManagerViewModel layerManager, Func<System.Threading.Tasks.Task>? pasteAction = null)
    {
        var menu = new ContextMenu();
        menu.Items.Add(BuildPasteItem(layerManager, pasteAction, layerManager.CanPaste));
        return menu;
    }

    /// <summary>
    /// Menu de contexto de uma camada no gerenciador. Oferece 'Colar' que destina
    /// o conteúdo do clipboard a essa camada específica.
    /// </summary>
    public static ContextMenu BuildLayerMenu(SvgWorkspaceLayer layer, SvgLayerManagerViewModel layerManager)
    {
        var menu = new ContextMenu();
        // PasteClipboard is called synchronously with this layer as the target, and the lambda
        // returns a completed task so that it fits the shared paste delegate's signature.
        // Enablement here uses CanPasteToLayer rather than CanPaste.
        menu.Items.Add(BuildPasteItem(layerManager, () => { layerManager.PasteClipboard(null, null, layer); return System.Threading.Tasks.Task.CompletedTask; }, layerManager.CanPasteToLayer));
        return menu;
    }

    private static MenuItem BuildPasteItem(SvgLayerManagerViewModel layerManager, Func<System.Threading.Tasks.Task>? pasteAction, bool isEnabled)
    {
        var pasteItem = new MenuItem
        {
            Header = "Colar",
            InputGesture = new KeyGesture(Key.V, KeyModifiers.Control),
            IsEnabled = isEnabled,
        };

        // The handler awaits the supplied delegate when there is one. Otherwise it calls
        // PasteClipboard with two null arguments and no target layer.
        pasteItem.Click += async (_, _) => { if (pasteAction != null) await pasteAction(); else layerManager.PasteClipboard(null, null); };

        return pasteItem;
    }

}
