using System;
using System.Collections.Generic;

namespace DorleLix.Modules.Shared.Features.Tutorial;

public sealed record TutorialStatus(TutorialStatusKind Kind, string Text);

/// <summary>Ação que o pop-up do passo pode oferecer ao usuário (ex.: "Ir para Máquina").</summary>
public sealed record TutorialAction(string Key, string Label);

/// <summary>
/// Um passo da tutorial: título + texto curto (linguagem de usuário, sem termos técnicos),
/// destaca uma ou mais áreas da cena e, opcionalmente, um bloco de status ao vivo.
/// </summary>
public sealed record TutorialStep(
    string Id,
    TutorialPhase Phase,
    string Title,
    string Body,
    IReadOnlyList<string> Targets,
    TutorialPlacement Placement = TutorialPlacement.Auto,
    string? NavigateTo = null,
    string? StatusKey = null,
    IReadOnlyList<TutorialAction>? Actions = null)
{
    /// <summary>
    /// Actions is optional. Reading ActionList turns a null into an empty list, so callers need no
    /// null check.
    /// </summary>
    public IReadOnlyList<TutorialAction> ActionList => Actions ?? Array.Empty<TutorialAction>();
}
