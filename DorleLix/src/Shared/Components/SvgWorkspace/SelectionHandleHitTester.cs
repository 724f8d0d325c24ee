using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace DorleLix.Modules.Shared.Components.SvgWorkspace;

/// <summary>
/// Testa alças de forma pura (coordenadas MM da seleção, contrato testável sem UI).
/// Tolerância fixa de tela: 6 px divididos pelo zoom.
/// </summary>
public static class SelectionHandleHitTester
{
    /// <summary>
    /// This is in screen pixels, and HitTest turns it into mm by dividing by the zoom. For example,
    /// at zoom 2 the radius is 3 mm.
    /// </summary>
    public const double HandleHitRadiusPx = 6;

    /// <summary>
    /// Only Scale mode without cornersOnly gives all eight handles. Every other case gives the four
    /// corners.
    /// </summary>
    public static IReadOnlyList<HandlePosition> GetActiveHandles(
        SelectionHandleMode mode,
        bool cornersOnly = false)
        => mode == SelectionHandleMode.Scale && !cornersOnly ? AllHandles : CornerHandles;

    /// <summary>
    /// Clockwise from TopLeft, not in enum order. HitTest keeps the first handle on a tie, so this
    /// order decides which handle wins when handles overlap.
    /// </summary>
    private static readonly HandlePosition[] AllHandles =
    [
        HandlePosition.TopLeft, HandlePosition.Top, HandlePosition.TopRight, HandlePosition.Right,
        HandlePosition.BottomRight, HandlePosition.Bottom, HandlePosition.BottomLeft, HandlePosition.Left
    ];

    private static readonly HandlePosition[] CornerHandles =
    [
        HandlePosition.TopLeft, HandlePosition.TopRight, HandlePosition.BottomRight, HandlePosition.BottomLeft
    ];

    /// <summary>
    /// Values outside the enum fall back to the box centre.
    /// </summary>
    public static Point GetHandlePoint(Rect bounds, HandlePosition handle)
        => handle switch
        {
            HandlePosition.TopLeft => bounds.TopLeft,
            HandlePosition.Top => new Point(bounds.Center.X, bounds.Top),
            HandlePosition.TopRight => bounds.TopRight,
            HandlePosition.Right => new Point(bounds.Right, bounds.Center.Y),
            HandlePosition.BottomRight => bounds.BottomRight,
            HandlePosition.Bottom => new Point(bounds.Center.X, bounds.Bottom),
            HandlePosition.BottomLeft => bounds.BottomLeft,
            HandlePosition.Left => new Point(bounds.Left, bounds.Center.Y),
            _ => bounds.Center
        };

    /// <summary>Ponto fixo da âncora: o oposto na caixa de origem durante o arrasto.</summary>
    public static Point GetAnchor(Rect bounds, HandlePosition handle)
        => GetHandlePoint(bounds, Opposite(handle));

    /// <summary>
    /// Applying this twice gives the starting handle back. Values outside the enum map to
    /// themselves.
    /// </summary>
    public static HandlePosition Opposite(HandlePosition handle)
        => handle switch
        {
            HandlePosition.TopLeft => HandlePosition.BottomRight,
            HandlePosition.Top => HandlePosition.Bottom,
            HandlePosition.TopRight => HandlePosition.BottomLeft,
            HandlePosition.Right => HandlePosition.Left,
            HandlePosition.BottomRight => HandlePosition.TopLeft,
            HandlePosition.Bottom => HandlePosition.Top,
            HandlePosition.BottomLeft => HandlePosition.TopRight,
            HandlePosition.Left => HandlePosition.Right,
            _ => handle
        };

    /// <summary>Quais eixos a alça escala: canto = ambos; borda central = eixo único.</summary>
    public static (bool ScaleX, bool ScaleY) GetScaleAxes(HandlePosition handle)
        => handle switch
        {
            HandlePosition.Top or HandlePosition.Bottom => (false, true),
            HandlePosition.Right or HandlePosition.Left => (true, false),
            _ => (true, true)
        };

    /// <summary>Alça mais próxima do ponto dentro de 6 px de tela, ou null.</summary>
    public static HandlePosition? HitTest(
        Rect boundsMm,
        SelectionHandleMode mode,
        Point pointMm,
        double zoom,
        bool cornersOnly = false)
    {
        // A zero or negative zoom would give an infinite or negative radius, so no handle is hit.
        if (zoom <= 0) return null;

        var radiusMm = HandleHitRadiusPx / zoom;
        HandlePosition? best = null;
        var bestDistance = double.MaxValue;

        foreach (var handle in GetActiveHandles(mode, cornersOnly))
        {
            var distance = Distance(GetHandlePoint(boundsMm, handle), pointMm);
            // The radius edge counts as a hit. Only a strictly closer handle replaces the best
            // one, so on a zero-size selection, where all handles coincide, the first listed
            // handle (TopLeft) wins.
            if (distance <= radiusMm && distance < bestDistance)
            {
                best = handle;
                bestDistance = distance;
            }
        }

        return best;
    }

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return System.Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>Referência do painel Alinhar e Distribuir.</summary>
public sealed record SvgAlignReferenceOption(SvgAlignReference Value, string Label)
{
    /// <summary>Opções exibidas pelo combo: página e os dois extremos entre os selecionados.</summary>
    public static IReadOnlyList<SvgAlignReferenceOption> All { get; } =
    [
        new(SvgAlignReference.Page, "Página"),
        new(SvgAlignReference.LargestObject, "Maior objeto"),
        new(SvgAlignReference.SmallestObject, "Menor objeto")
    ];

    public override string ToString() => Label;
}
