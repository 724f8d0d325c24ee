using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Components.Dialog;
using IconPacks.Avalonia.Lucide;
using System;
using System.Threading.Tasks;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// Pergunta "quer ir para a página de instalação do driver?" quando o driver USB da máquina não está
/// instalado. Se o operador recusar, não pergunta de novo (até reiniciar o app), para não incomodar a
/// cada tentativa de conexão.
public sealed class GalvoDriverInstallPrompt(IGalvoUsbDriverProbe probe)
{

    bool _declined;
    public Func<bool>? IsSuppressed { get; set; }
    public PopupDialogViewModel Dialog { get; } = new()
    {
        Title = "Driver USB não instalado",
        Message = "O driver USB da máquina não está instalado neste computador, e sem ele o TelraVik não " +
                  "consegue se comunicar com a máquina.\n\nQuer ir para a página de instalação do driver?",
        Icon = PackIconLucideKind.TriangleAlert,
        Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao,
        YesLabel = "Ir para a instalação",
        NoLabel = "Agora não"
    };

    public async Task<bool> ShouldGoToInstallPageAsync()
    {
        // An open dialog blocks a second, overlapping prompt. Suppression is checked before the
        // driver is probed.
        if (_declined || Dialog.IsOpen || (IsSuppressed?.Invoke() ?? false)) return false;
        // Only the Missing state prompts; every other state returns false.
        if (probe.Probe() != GalvoUsbDriverState.Missing) return false;
        if (await Dialog.OpenAsync() == PopupDialogResult.Sim) return true;
        // Any result other than Sim counts as declining for the rest of the session.
        _declined = true;
        return false;
    }
}
