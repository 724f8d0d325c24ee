using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Campo de escolha entre opções — uma única escolha.
///
/// As opções trazem o texto a mostrar e o valor que o script recebe. Quando vêm
/// do app, quem resolve é o <c>resolverOpcoes</c> do <c>Criar</c>; senão, valem as
/// opções do manifesto.
/// </summary>
public class PluginChoiceFieldViewModel : PluginFieldViewModel
{
    public PluginChoiceFieldViewModel(PluginParameter parametro,
        IReadOnlyList<PluginChoice>? opcoesDoApp = null) : base(parametro)
    {
        // The default is used only when the manifest declares it as text.
        var padrao = parametro.Padrao as string;
        // A non-null app list replaces the manifest options completely, even when it is empty.
        var opcoes = opcoesDoApp ?? parametro.Opcoes;

        // Lista por origem sem opções resolvidas, mas com padrão: o padrão vira
        // a única opção.
        if (opcoes.Count == 0 && parametro.OpcoesDe != null && padrao is not null)
            opcoes = [new PluginChoice { Valor = padrao, Rotulo = padrao }];

        Opcoes = new ObservableCollection<PluginChoice>(opcoes);
        // This is assigned before the subscription, so the initial selection does not notify.
        Selecionada = OpcaoPadrao;

        // Ignora o disparo inicial da assinatura — ver o PluginBoolFieldViewModel.
        this.WhenAnyValue(x => x.Selecionada)
            .Skip(1)
            .Subscribe(_ => NotificarValorAlterado());
    }

    /// <summary>
    /// The option whose Valor equals the textual default wins. With no match, the first option is
    /// used. With no options it is null, and the script receives null.
    /// </summary>
    private PluginChoice? OpcaoPadrao =>
        Opcoes.FirstOrDefault(o => o.Valor == Parametro.Padrao as string) ?? Opcoes.FirstOrDefault();

    public override void RestaurarPadrao() => Selecionada = OpcaoPadrao;

    public override bool DiferenteDoPadrao => Selecionada != OpcaoPadrao;

    /// <summary>As opções do campo — o texto que aparece e o valor que volta no script.</summary>
    public ObservableCollection<PluginChoice> Opcoes { get; }

    /// <summary>A opção escolhida agora — o <c>Valor</c> dela é o que o script do plugin recebe.</summary>
    [Reactive]
    public PluginChoice? Selecionada { get; set; }

    /// <inheritdoc />
    public override object? ValorParaScript => Selecionada?.Valor;
}
