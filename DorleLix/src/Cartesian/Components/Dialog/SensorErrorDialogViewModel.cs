using DorleLix.Modules.Shared.Components.Dialog;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Cartesian.Components.Dialog;

/// <summary>
/// Popup mostrado ao usuário informando um erro nos sensores da máquina.
/// </summary>
public class SensorErrorDialogViewModel : PopupDialogViewModel
{
    public SensorErrorDialogViewModel()
    {
        Title = "Erro nos Sensores";
        Message = "Verifique os sensores da máquina.";
        // Uses the same lock icon as the open-lid dialog, with a single OK button.
        Icon = PackIconLucideKind.Lock;
        Buttons = PopupDialogButtons.Ok;
    }
}
