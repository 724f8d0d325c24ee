using System;
using System.Linq;
using Avalonia;
using DorleLix.Modules.Shared.Features.Tutorial;

namespace DorleLix.Modules.Shared.Components.Tutorial;

/// <summary>Onde a janela do passo fica: canto superior esquerdo e o lado escolhido.</summary>
public readonly record struct TutorialCalloutPosition(Point Origin, TutorialPlacement Side);

/// <summary>
/// Posiciona a janela do tutorial ao lado da área destacada, sem sair da tela.
/// </summary>
public static class TutorialCalloutLayout
{
    /// <summary>Distância mínima até a borda da sobreposição.</summary>
    private const double EdgeMargin = 16;
    /// <summary>Espaço entre a área destacada e a janela.</summary>
    private const double Gap = 12;

    /// <summary>
    /// Sem alvo, ou com <see cref="TutorialPlacement.Center"/>, a janela fica no centro. Em
    /// <see cref="TutorialPlacement.Auto"/>, o primeiro lado (direita, esquerda, abaixo, acima) onde
    /// ela cabe inteira; se nenhum couber, o lado com mais espaço.
    /// </summary>
    public static TutorialCalloutPosition Place(Rect? hole, Size card, Size overlay, TutorialPlacement placement)
    {
        if (hole is not { } target || placement == TutorialPlacement.Center)
        {
            return new(Clamp(new Point((overlay.Width - card.Width) / 2, (overlay.Height - card.Height) / 2), card, overlay),
                TutorialPlacement.Center);
        }

        TutorialPlacement side = placement;
        if (side == TutorialPlacement.Auto)
        {
            TutorialPlacement[] order = [TutorialPlacement.Right, TutorialPlacement.Left, TutorialPlacement.Below, TutorialPlacement.Above];
            side = order.FirstOrDefault(s => Room(s, target, overlay) >= Needed(s, card), TutorialPlacement.Auto);
            if (side == TutorialPlacement.Auto)
                side = order.MaxBy(s => Room(s, target, overlay) - Needed(s, card));
        }

        Point origin = side switch
        {
            TutorialPlacement.Right => new Point(target.Right + Gap, target.Center.Y - card.Height / 2),
            TutorialPlacement.Left => new Point(target.Left - Gap - card.Width, target.Center.Y - card.Height / 2),
            TutorialPlacement.Below => new Point(target.Center.X - card.Width / 2, target.Bottom + Gap),
            _ => new Point(target.Center.X - card.Width / 2, target.Top - Gap - card.Height)
        };
        return new(Clamp(origin, card, overlay), side);
    }

    /// <summary>Free space beside the target on one side, margins and gap taken out.</summary>
    private static double Room(TutorialPlacement side, Rect target, Size overlay) => side switch
    {
        TutorialPlacement.Right => overlay.Width - target.Right - Gap - EdgeMargin,
        TutorialPlacement.Left => target.Left - Gap - EdgeMargin,
        TutorialPlacement.Below => overlay.Height - target.Bottom - Gap - EdgeMargin,
        _ => target.Top - Gap - EdgeMargin
    };

    private static double Needed(TutorialPlacement side, Size card) =>
        side is TutorialPlacement.Right or TutorialPlacement.Left ? card.Width : card.Height;

    /// <summary>Keeps the card inside the overlay; a card larger than the overlay sits at the margin.</summary>
    private static Point Clamp(Point origin, Size card, Size overlay) => new(
        Math.Max(EdgeMargin, Math.Min(origin.X, overlay.Width - EdgeMargin - card.Width)),
        Math.Max(EdgeMargin, Math.Min(origin.Y, overlay.Height - EdgeMargin - card.Height)));
}
