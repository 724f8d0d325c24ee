/*
 * Declares the private enums that the editor view model uses to record which kind of drag, if any,
 * is underway.
 */
using Avalonia;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;
using DorleLix.Modules.Shared.ViewModels;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

public partial class SvgWorkspaceEditorViewModel
{
    private readonly partial record struct NodeSnapshot;

    private enum DragKind
    {
        /// <summary>
        /// None is value zero, so an unassigned field of this type starts with no drag.
        /// </summary>
        None,
        Move,
        Scale,
        Rotate
    }

    private enum NodeDragKind
    {
        None,
        Nodes,
        Handle
    }
}
