using System;
using Avalonia.Controls;
using Avalonia.Input;
using Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.SvgLayerManager;

public partial class SvgLayerManager
{
    /// <summary>Where the dragged item(s) will land. Group = IntoGroup.</summary>
    private sealed record DropPlacement(
        SvgWorkspaceObject IntoGroup, SvgGroup Parent, int Index,
        Control Anchor, bool BelowAnchor);
}
