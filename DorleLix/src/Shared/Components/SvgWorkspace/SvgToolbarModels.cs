using Avalonia;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>Posição de cada uma das 8 alças de um objeto selecionado.</summary>
/// <remarks>Alças da seleção (8 no conjunto completo, 4 nos cantos no modo mínimo).</remarks>
public enum HandlePosition
{
    /// <summary>
    /// Values run clockwise from the top-left corner, alternating corner and edge midpoint.
    /// </summary>
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}

/// <summary>Ferramentas da barra do canvas.</summary>
public enum SvgCanvasTool
{
    Select,
    Pan,
    Rectangle,
    Ellipse,
    Line,
    Polygon,
    Text,
    EditNodes,
}

/// <summary>Botões da barra de ferramentas, cada um rotulado pelo grupo a que pertence.</summary>
public enum SvgToolbarGroup
{
    Size,
    Position,
    Rotation,
}
