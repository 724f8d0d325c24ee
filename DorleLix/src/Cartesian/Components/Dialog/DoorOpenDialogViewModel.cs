/*
 * Builds the OK-only lock popup shown when the lid is open, with two message variants; the
 * constructor picks the general one and callers may switch afterward.
 */
using DorleLix.Modules.Shared.Components.Dialog;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Cartesian.Components.Dialog;

public class DoorOpenDialogViewModel : PopupDialogViewModel
{
    public DoorOpenDialogViewModel()
    {
        Icon = PackIconLucideKind.Lock;
        Buttons = PopupDialogButtons.Ok;
        SetDoorBlocksOnlyLaser(false);
    }

    public void SetDoorBlocksOnlyLaser(bool onlyLaser)
    {
        // Both branches set the same title; only the message changes.
        if (onlyLaser)
        {
            Title = "Tampa Aberta";
            Message =
                "A tampa de segurança está aberta. O laser não dispara enquanto ela estiver aberta: " +
                "feche-a para gravar ou retomar o trabalho.";
        }
        else
        {
            Title = "Tampa Aberta";
            Message = "A Tampa está aberta. Feche-a para retomar a operação.";
        }
    }
}
