namespace DorleLix.Modules.Shared.Services.Startup;

/// <summary>
/// O que fazer ao abrir uma linha de máquina: abrir a tela salva ou passar
/// pela tela de escolha.
/// </summary>
public enum StartupLineAction
{
    OpenSavedScreen,
    ChoiceScreen
}
