namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>Eixo/borda de referência do alinhamento.</summary>
public enum SvgAlignEdge
{
    /// <summary>
    /// Horizontal values come first, then vertical ones; each axis runs edge, center, opposite
    /// edge.
    /// </summary>
    Left,
    CenterHorizontal,
    Right,
    Top,
    CenterVertical,
    Bottom
}

/// <summary>
/// Referência do alinhamento: a página, o maior objeto da seleção ou o menor.
/// </summary>
public enum SvgAlignReference
{
    /// <summary>
    /// Page aligns against the page; the other two keep one object of the selection fixed as the
    /// target.
    /// </summary>
    Page,
    LargestObject,
    SmallestObject
}

/// <summary>Eixo de espelhamento: horizontal (esquerda-direita) ou vertical (cima-baixo).</summary>
public enum SvgMirrorAxis
{
    Horizontal,
    Vertical
}
