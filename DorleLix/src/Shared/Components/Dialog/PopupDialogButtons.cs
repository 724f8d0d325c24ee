using System;

namespace DorleLix.Modules.Shared.Components.Dialog;

/// <summary>
/// The buttons a popup shows; combine them with |.
/// </summary>
[Flags]
public enum PopupDialogButtons
{
    None = 0,
    Ok = 1,
    Cancelar = 2,
    Sim = 4,
    Nao = 8,
    Salvar = 16,
    FecharSemSalvar = 32
}

/// <summary>
/// The button that closed a popup; None when it was closed without one.
/// </summary>
public enum PopupDialogResult
{
    None,
    Ok,
    Cancelar,
    Sim,
    Nao,
    Salvar,
    FecharSemSalvar
}
