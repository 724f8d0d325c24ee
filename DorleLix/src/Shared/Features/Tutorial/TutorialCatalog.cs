using DorleLix.Modules.Shared.ViewModels;

namespace DorleLix.Modules.Shared.Features.Tutorial;

/// <summary>Nomes das telas acompanhadas durante o tutorial.</summary>
public static class TutorialPages
{
    /// <summary>
    /// The strings differ from the constant names (Workspace is "SvgView"). Compare against the
    /// string, and keep it in step with the screen it names.
    /// </summary>
    public const string Workspace = "SvgView";
    public const string Execution = "GCodeView";
    public const string Connections = "ConnectionsView";
    public const string Settings = "SettingsView";
}

/// <summary>Chaves de validação viva exibidas na janela do tutorial.</summary>
public static class TutorialStatusKeys
{
    /// <summary>
    /// Status entries are matched on these exact lowercase strings, so each key must stay unique.
    /// </summary>
    public const string Driver = "driver";
    public const string Connection = "connection";
}

/// <summary>Fases listadas no índice.</summary>
public enum TutorialPhase
{
    ConnectMachine,
    BasicCommands
}

/// <summary>Onde a janela do tutorial se posiciona em relação ao alvo.</summary>
public enum TutorialPlacement
{
    Auto,
    Right,
    Left,
    Below,
    Above,
    Center
}

/// <summary>Tipo de um status exibido na janela do tutorial.</summary>
public enum TutorialStatusKind
{
    Ok,
    Warning,
    Info
}

/// <summary>Ações que a janela do tutorial pode disparar.</summary>
public static class TutorialActionKeys
{
    /// <summary>
    /// A window action and its handler must agree on this exact kebab-case text.
    /// </summary>
    public const string InstallDriver = "install-driver";
    public const string CheckDriver = "check-driver";
}
