using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Components.StartupChoiceSettings;

/* Escolha da tela inicial de máquina — Configurações. UI do cartão seletor:
 * uma grade de cartões, um por linha de máquina, com a marca no cartão ativo.
 * A página só repassa o ItemClickCommand do ViewModel pro clique do botão. */
public partial class StartupChoiceSettingsView : UserControl
{
    /// <summary>
    /// Loads the XAML only; card clicks need this control's DataContext to be a
    /// StartupChoiceSettingsViewModel.
    /// </summary>
    public StartupChoiceSettingsView()
    { InitializeComponent(); }
}
