using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.NodeEdit;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>Modo das alças da seleção: escala ou rotação.</summary>
public enum SelectionHandleMode
{
    Scale,
    Rotate
}

/// <summary>Why the workspace refused to enter node editing for the current selection.</summary>
public enum NodeEditBlocker
{
    /// <summary>
    /// None means node editing may start; every other value names the single reason it was refused.
    /// </summary>
    None,
    NoSelection,
    MultipleSelection,
    Locked,
    Group,
    Text,
    Image,
    Unsupported
}
