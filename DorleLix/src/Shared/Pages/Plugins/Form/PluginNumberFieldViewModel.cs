using System;
using System.Linq;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Campo de número e de inteiro (<see cref="PluginParameterKind.Numero"/>
/// e <see cref="PluginParameterKind.Inteiro"/>): o controle lê do manifesto a
/// faixa (se tem), o passo das setinhas, as casas na exibição e a unidade que
/// acompanha o número.
/// </summary>
public class PluginNumberFieldViewModel : PluginFieldViewModel
{
    private readonly bool _ehInteiro;

    public PluginNumberFieldViewModel(PluginParameter parametro) : base(parametro)
    {
        _ehInteiro = parametro.Tipo == PluginParameterKind.Inteiro;
        // Min and Max arrive as double. The decimal cast throws OverflowException for NaN,
        // infinity or magnitudes beyond the decimal range.
        Minimo = ParaDecimal(parametro.Min);
        Maximo = ParaDecimal(parametro.Max);
        // A manifest with no step gives the arrows a step of 1.
        Incremento = ParaDecimal(parametro.Passo) ?? 1m;

        // Casas na exibição: um inteiro não pede casa nenhuma, um número usa 2,
        // e o manifesto sobrepõe quando declara outro valor.
        Casas = parametro.Casas ?? (_ehInteiro ? 0 : 2);
        Unidade = parametro.Unidade ?? string.Empty;
        TemUnidade = !string.IsNullOrEmpty(Unidade);
        // This is set before the subscription below exists, so the initial value raises no
        // ValorAlterado.
        Valor = ValorPadrao;

        // Ignora o disparo inicial da assinatura: só notifica quando o valor muda.
        this.WhenAnyValue(x => x.Valor)
            .Skip(1)
            .Subscribe(_ => NotificarValorAlterado());
    }

    /// <summary>
    /// The default falls back from Padrao to Minimo to 0. Only a boxed double matches here, so a
    /// default boxed as int reads as null. Example: no default and Min 5 gives 5.
    /// </summary>
    private decimal ValorPadrao =>
        (ParaDecimal(Parametro.Padrao as double?) ?? Minimo ?? 0m);

    public override void RestaurarPadrao() => Valor = ValorPadrao;

    /// <summary>
    /// The clamped value is compared, so with Max 100 and default 100, a typed 150 does not count
    /// as changed.
    /// </summary>
    public override bool DiferenteDoPadrao => ValorLimitado() != ValorPadrao;

    /// <summary>
    /// A null Valor falls back to Minimo, then 0, and the result is then clamped. Example: Min 0,
    /// Max 10, Valor 12 gives 10.
    /// </summary>
    private decimal ValorLimitado()
    {
        var valorLimitado = Valor ?? Minimo ?? 0m;
        if (Minimo is { } piso && valorLimitado < piso) valorLimitado = piso;
        if (Maximo is { } teto && valorLimitado > teto) valorLimitado = teto;
        return valorLimitado;
    }

    /// <summary>
    /// O número do campo — o controle numérico da página é quem escreve aqui.
    /// </summary>
    [Reactive]
    public decimal? Valor { get; set; }

    /// <summary>A faixa que o manifesto declarou, quando declarou.</summary>
    public decimal? Minimo { get; }

    public decimal? Maximo { get; }

    /// <summary>
    /// O limite que o controle usa, nunca nulo —
    /// <c>decimal.MinValue/MaxValue</c> quando o manifesto não declara a faixa.
    /// </summary>
    public decimal MinimoControle => Minimo ?? decimal.MinValue;

    public decimal MaximoControle => Maximo ?? decimal.MaxValue;

    /// <summary>O salto das setinhas do controle.</summary>
    public decimal Incremento { get; }

    /// <summary>
    /// Casas decimais mostradas — já resolvido entre o que o plugin pede e o
    /// padrão de cada tipo (o construtor acima).
    /// </summary>
    public int Casas { get; }

    /// <summary>A unidade do parâmetro, quando ele tem (mm, °, µs).</summary>
    public string Unidade { get; }

    /// <summary>
    /// Se a unidade aparece ao lado do número.
    /// </summary>
    public bool TemUnidade { get; }

    /// <summary>
    /// A máscara do controle de número: zero casas não tem fração no formato.
    /// </summary>
    public string Formato => Casas > 0 ? "0." + new string('#', Casas) : "0";

    /// <inheritdoc />
    public override object ValorParaScript
    {
        get
        {
            var valorLimitado = ValorLimitado();

            // Integers round half away from zero: 2.5 gives 3, and -2.5 gives -3. A result outside
            // the int range makes the cast throw OverflowException.
            return _ehInteiro
            ? (int)Math.Round(valorLimitado, MidpointRounding.AwayFromZero)
            : (double)valorLimitado;
        }
    }
}
