using System;
using System.Collections.Generic;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Um campo da página de um plugin: um <c>PluginParameter</c> visto pelo ângulo
/// de quem preenche. Cada tipo expõe o <c>ValorParaScript</c> no formato que o
/// script espera (um número, um booleano, um texto).
/// </summary>
public abstract class PluginFieldViewModel : ViewModelBase
{
    /// <summary>
    /// Visivel starts true for every field. The command binds to the virtual RestaurarPadrao, so an
    /// override is what runs. Types that don't override it (file, group) make Restaurar do nothing.
    /// </summary>
    protected PluginFieldViewModel(PluginParameter parametro)
    {
        Visivel = true;
        Parametro = parametro;
        RestaurarCommand = ReactiveCommand.Create(RestaurarPadrao);
    }

    /// <summary>O que o plugin declarou no manifesto: id, rótulo, ajuda, faixas.</summary>
    public PluginParameter Parametro { get; }

    /// <summary>
    /// Se o campo está num grupo "Avançado" da página — marcado pelo formulário
    /// na montagem.
    /// </summary>
    public bool EmGrupoAvancado { get; internal set; }

    /// <summary>
    /// Se o valor do campo difere do padrão que o plugin declarou.
    /// </summary>
    [Reactive]
    public bool AlteradoDoPadrao { get; private set; }

    /// <summary>
    /// Se o campo tem padrão para o Restaurar.
    /// </summary>
    public virtual bool TemPadrao => true;

    /// <summary>Volta o campo para o valor padrão do manifesto.</summary>
    public ReactiveCommand<Unit, Unit> RestaurarCommand { get; }

    /// <inheritdoc cref="PluginParameter.Id"/>
    public string Id => Parametro.Id;

    /// <inheritdoc cref="PluginParameter.Rotulo"/>
    public string Rotulo => Parametro.Rotulo;

    /// <inheritdoc cref="PluginParameter.Ajuda"/>
    public string? Ajuda => Parametro.Ajuda;

    /// <summary>
    /// Help that is empty or only whitespace counts as no help.
    /// </summary>
    public bool TemAjuda => !string.IsNullOrWhiteSpace(Parametro.Ajuda);

    /// <summary>
    /// Se o campo aparece na página. O padrão é ser visível.
    /// </summary>
    [Reactive]
    public bool Visivel { get; set; }

    /// <summary>
    /// Anunciada sempre que o valor do campo muda.
    /// </summary>
    public event Action? ValorAlterado;

    /// <summary>
    /// Atualiza o rótulo de "alterado" e avisa quem depende do valor.
    /// </summary>
    protected void NotificarValorAlterado()
    {
        // A field with no default (TemPadrao false) never shows as changed, whatever its value.
        AlteradoDoPadrao = TemPadrao && DiferenteDoPadrao;
        // This is raised after the flag is updated, so listeners already read the new
        // AlteradoDoPadrao.
        ValorAlterado?.Invoke();
    }

    /// <summary>Volta o campo para o valor padrão do manifesto.</summary>
    public virtual void RestaurarPadrao()
    { }

    /// <summary>
    /// O que entra no script deste campo — no formato de cada tipo: um número, um
    /// booleano ou um texto.
    /// </summary>
    public abstract object? ValorParaScript { get; }

    /// <summary>Se o valor está diferente do padrão do manifesto.</summary>
    public virtual bool DiferenteDoPadrao => false;

    /// <summary>
    /// Cria o campo de cada tipo de parâmetro; tipos sem controle próprio viram
    /// campo de texto.
    ///
    /// <paramref name="resolverOpcoes"/> resolve a origem das escolhas de um campo
    /// de lista (<c>OpcoesDe</c>); sem ele, usa <c>PluginOpcoesOrigem.Resolver</c>.
    /// </summary>
    public static PluginFieldViewModel Criar(PluginParameter parametro,
        Func<string, IReadOnlyList<PluginChoice>>? resolverOpcoes = null) => parametro.Tipo switch
        {
            PluginParameterKind.Numero or PluginParameterKind.Inteiro => new PluginNumberFieldViewModel(parametro),
            PluginParameterKind.Booleano => new PluginBoolFieldViewModel(parametro),
            PluginParameterKind.Lista => new PluginChoiceFieldViewModel(parametro,
                parametro.OpcoesDe is { } origem
                    ? (resolverOpcoes ?? PluginOpcoesOrigem.Resolver)(origem)
                    : null),
            PluginParameterKind.Cor => new PluginColorFieldViewModel(parametro),
            PluginParameterKind.Arquivo => new PluginFileFieldViewModel(parametro),
            PluginParameterKind.Grupo => new PluginGroupFieldViewModel(parametro),
            _ => new PluginTextFieldViewModel(parametro),
        };

    /// <summary>
    /// As faixas do manifesto vêm como ponto flutuante; convertidas para decimal.
    /// </summary>
    protected static decimal? ParaDecimal(double? valor) => valor is double v ? (decimal)v : null;
}
