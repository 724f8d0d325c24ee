using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Services.Startup;

/// <summary>
/// Decide, ao abrir o programa, se a tela lembrada pode abrir direto ou se a tela de escolha
/// aparece antes.
/// </summary>
public static class StartupLineGuard
{
    /// <summary>
    /// The remembered screen opens only when it is "Cartesiano" or "Galvo" and the account's features
    /// allow the remembered line. Galvo also needs a Galvo line (Pulsa or Ultra): without one, or with a
    /// Cartesian line, the choice screen opens, so no Galvo model is offered by default.
    /// </summary>
    public static StartupLineAction Decide(string? startupChoice, MachineLine line, FeatureSet features)
    {
        if (startupChoice is not ("Cartesiano" or "Galvo"))
            return StartupLineAction.ChoiceScreen;

        if (!MachineLines.IsAvailable(line, features))
            return StartupLineAction.ChoiceScreen;

        if (startupChoice == "Galvo" && MachineLines.TypeOf(line) != MachineType.Galvo)
            return StartupLineAction.ChoiceScreen;

        return StartupLineAction.OpenSavedScreen;
    }
}
