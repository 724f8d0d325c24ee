using System;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Campo de cor do manifesto (<see cref="PluginParameterKind.Cor"/>): o valor
/// entra no script como texto hexadecimal.
/// </summary>
public class PluginColorFieldViewModel : PluginFieldViewModel
{
    public PluginColorFieldViewModel(PluginParameter parametro) : base(parametro)
    {
        // This is assigned before the subscription, so the initial colour does not notify.
        Valor = ValorPadrao;

        // Ignora o disparo inicial da assinatura: só notifica quando o valor muda.
        this.WhenAnyValue(x => x.Valor)
            .Skip(1)
            .Subscribe(_ => NotificarValorAlterado());
    }

    /// <summary>
    /// A missing or non-text default becomes "#000000".
    /// </summary>
    private string ValorPadrao => Parametro.Padrao as string ?? "#000000";

    public override void RestaurarPadrao() => Valor = ValorPadrao;

    /// <summary>
    /// The comparison ignores case, so "#ffaa00" against a default of "#FFAA00" does not count as
    /// changed.
    /// </summary>
    public override bool DiferenteDoPadrao =>
        !string.Equals(Valor, ValorPadrao, StringComparison.OrdinalIgnoreCase);

    /// <summary>A cor, no formato hexadecimal (#RRGGBB) que o script recebe.</summary>
    [Reactive]
    public string Valor { get; set; }

    /// <inheritdoc />
    public override object? ValorParaScript => Valor;
}
