using System;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Grupo recolhível do manifesto (<see cref="PluginParameterKind.Grupo"/>).
///
/// Os campos do grupo entram na página como campos comuns, e é a página que
/// decide o <see cref="PluginFieldViewModel.Visivel"/> deles conforme o grupo
/// abre ou fecha.
/// </summary>
public class PluginGroupFieldViewModel : PluginFieldViewModel
{
    public PluginGroupFieldViewModel(PluginParameter parametro) : base(parametro)
    {
        Avancado = parametro.Avancado;
        // The group starts open unless the manifest marks it collapsed. This is set before the
        // subscription, so there is no initial event.
        Aberto = !parametro.RecolhidoPadrao;

        AlternarCommand = ReactiveCommand.Create(() => { Aberto = !Aberto; });

        // Skip(1) keeps the initial state from firing AberturaAlterada during construction.
        this.WhenAnyValue(x => x.Aberto)
            .Skip(1)
            .Subscribe(_ =>
            {
                // TextoDoBotao is computed from Aberto, so its change is raised by hand.
                this.RaisePropertyChanged(nameof(TextoDoBotao));
                // The page uses this to update its fields' Visivel. A group never calls
                // NotificarValorAlterado, so opening or closing it never raises ValorAlterado.
                AberturaAlterada?.Invoke();
            });
    }

    /// <summary>Anunciada quando o grupo abre ou fecha — os campos dele aparecem/somem conforme isto.</summary>
    public event Action? AberturaAlterada;

    /// <inheritdoc />
    public override object ValorParaScript => null!;

    /// <summary>Se o plugin marcou o grupo como opções avançadas.</summary>
    public bool Avancado { get; }

    /// <summary>Se o grupo está aberto agora.</summary>
    [Reactive]
    public bool Aberto { get; set; }

    /// <summary>O texto do botão que abre e fecha o grupo.</summary>
    public string TextoDoBotao => Aberto ? "Mostrar menos opções" : "Mostrar mais opções";

    /// <summary>O botão Mostrar mais/menos opções da página — comuta o <c>Aberto</c>.</summary>
    public ReactiveCommand<Unit, Unit> AlternarCommand { get; }

    /// <summary>
    /// Grupo nunca tem padrão — é um título, não um valor.
    /// </summary>
    public override bool TemPadrao => false;
}
