using Avalonia.Controls;

namespace DorleLix.Modules.Cartesian.Pages.Settings.Components;

/// <summary>
/// Aba "Conexão" das configurações do aplicativo: conexão automática, endereço
/// base do Wi-Fi, envio do trabalho via streaming USB, potência da mira do laser
/// e velocidade do eixo rotativo. Todo o estado vem por binding do DataContext.
/// </summary>
public partial class MachineConnectionSettingsView : UserControl
{
    public MachineConnectionSettingsView()
    {
        // Loads the markup, whose compiled bindings are typed to SettingsViewModel, so the
        // DataContext must be one.
        InitializeComponent();
    }
}
