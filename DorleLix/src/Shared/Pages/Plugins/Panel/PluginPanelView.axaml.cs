/*
 * Connects the embedded web panel to the current ScriptPluginViewModel while attached: panel
 * failures and messages flow to the view model, and its replies are posted back to the panel.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace DorleLix.Modules.Shared.Pages.Plugins.Panel;

public partial class PluginPanelView : UserControl
{
    private ScriptPluginViewModel? _viewModel;

    public PluginPanelView()
    {
        InitializeComponent();
        // Events arriving with no bound view model are dropped.
        Painel.InitializationFailed += mensagem => _viewModel?.RelatarFalhaDoPainel(mensagem);
        Painel.WebMessageReceived += json => _viewModel?.ReceberMensagemDoPainelAsync(json);
        AttachedToVisualTree += (_, _) => Ligar(DataContext as ScriptPluginViewModel);
        DetachedFromVisualTree += (_, _) => Ligar(null);
        DataContextChanged += (_, _) =>
        {
            // While detached this is skipped, since attaching later binds the current DataContext
            // anyway.
            if (this.IsAttachedToVisualTree())
            {
                Ligar(DataContext as ScriptPluginViewModel);
            }
        };
    }

    public Modules.Shared.Components.WebBrowser.WebView2Host Navegador => Painel;

    private void Ligar(ScriptPluginViewModel? viewModel)
    {
        // Prevents subscribing PostMessage twice for the same view model.
        if (_viewModel == viewModel)
        {
            return;
        }
        if (_viewModel != null)
        {
            _viewModel.RespostaParaPainel -= Painel.PostMessage;
        }
        _viewModel = viewModel;
        if (_viewModel != null)
        {
            _viewModel.RespostaParaPainel += Painel.PostMessage;
        }
    }
}
