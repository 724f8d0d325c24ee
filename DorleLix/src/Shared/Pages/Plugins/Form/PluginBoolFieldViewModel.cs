using System;
using System.Linq;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Campo liga/desliga (<see cref="PluginParameterKind.Booleano"/>), que o
/// plugin lê como booleano.
///
/// O padrão é o que o manifesto declarou, e Falso quando não declarou.
/// </summary>
public class PluginBoolFieldViewModel : PluginFieldViewModel
{
    public PluginBoolFieldViewModel(PluginParameter parametro) : base(parametro)
    {
        // This is assigned before the subscription, so the initial value does not notify.
        Valor = ValorPadrao;

        // Ignora o disparo inicial da assinatura: só notifica quando o valor muda.
        this.WhenAnyValue(x => x.Valor)
            .Skip(1)
            .Subscribe(_ => NotificarValorAlterado());
    }

    /// <summary>
    /// Only a boxed bool counts as the default. Any other declared value gives false.
    /// </summary>
    private bool ValorPadrao => (Parametro.Padrao as bool?) ?? false;

    /// <summary>O ligado/desligado do campo.</summary>
    [Reactive]
    public bool Valor { get; set; }

    /// <inheritdoc />
    public override object ValorParaScript => Valor;

    public override void RestaurarPadrao() => Valor = ValorPadrao;

    public override bool DiferenteDoPadrao => Valor != ValorPadrao;
}
