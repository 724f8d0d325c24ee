using System;
using System.Collections.Generic;
using System.Reactive;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Campo de texto — inclusive o multilinha do manifesto (<c>MultiLinha</c>).
/// Quando o manifesto pede, o campo tem um seletor de ícones com busca por nome
/// e por categoria do catálogo (<see cref="PluginIcones"/>); o ícone escolhido
/// entra no texto na posição do cursor e o seletor fecha.
/// </summary>
public class PluginTextFieldViewModel : PluginFieldViewModel
{
    public PluginTextFieldViewModel(PluginParameter parametro) : base(parametro)
    {
        Busca = string.Empty;
        Categoria = "Todos";
        // This is assigned before the subscription, so the initial text does not notify.
        Valor = ValorPadrao;
        MultiLinha = parametro.MultiLinha;

        // O cursor começa no fim do texto.
        CaretIndex = Valor.Length;

        TemIcones = parametro.Icones;
        // TemIcones stays fixed from the manifest. IconesDisponiveis starts equal to it but can
        // change later.
        IconesDisponiveis = parametro.Icones;
        // The full catalog is the starting list, because the search subscription below skips its
        // first value.
        Resultados = PluginIcones.Catalogo;

        // Ignora o disparo inicial da assinatura: só notifica quando o valor muda.
        this.WhenAnyValue(x => x.Valor)
            .Skip(1)
            .Subscribe(_ => NotificarValorAlterado());

        // Skip(1) drops the initial Busca/Categoria pair, so results are recomputed only on real
        // changes.
        this.WhenAnyValue(x => x.Busca, x => x.Categoria)
            .Skip(1).Subscribe(_ => AtualizarResultados());
        // There is no Skip here: it also fires for the initial value. It closes the selector
        // whenever icons become unavailable.
        this.WhenAnyValue(x => x.IconesDisponiveis)
            .Where(v => !v).Subscribe(_ => SeletorAberto = false);

        AlternarSeletorCommand = ReactiveCommand.Create(() => { SeletorAberto = !SeletorAberto; });
        InserirIconeCommand = ReactiveCommand.Create<PluginIcone>(InserirIcone);
    }

    /// <summary>
    /// A missing or non-text default becomes empty text.
    /// </summary>
    private string ValorPadrao => Parametro.Padrao as string ?? string.Empty;

    public override void RestaurarPadrao() => Valor = ValorPadrao;

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "A" versus "a" counts as changed.
    /// </summary>
    public override bool DiferenteDoPadrao =>
        !string.Equals(Valor, ValorPadrao, StringComparison.Ordinal);

    /// <summary>O texto do campo.</summary>
    [Reactive]
    public string Valor { get; set; }

    /// <summary>Se o campo aceita mais de uma linha — do manifesto.</summary>
    public bool MultiLinha { get; }

    /// <inheritdoc />
    public override object? ValorParaScript => Valor;

    public bool TemIcones { get; }

    /// <summary>
    /// Se o seletor de ícones está disponível agora; ao ficar indisponível, o
    /// seletor aberto é fechado.
    /// </summary>
    [Reactive]
    public bool IconesDisponiveis { get; set; }

    [Reactive]
    public bool SeletorAberto { get; set; }

    /// <summary>
    /// Onde o cursor está no texto, para o ícone entrar nessa posição.
    /// </summary>
    [Reactive]
    public int CaretIndex { get; set; }

    [Reactive]
    public string Busca { get; set; }

    /// <summary>A categoria escolhida, ou "Todos" sem recorte.</summary>
    [Reactive]
    public string Categoria { get; set; }

    public IReadOnlyList<string> Categorias => PluginIcones.Categorias;

    [Reactive]
    public IReadOnlyList<PluginIcone> Resultados { get; private set; }
    /// <summary>
    /// This is computed from Resultados, so AtualizarResultados has to raise its change by hand.
    /// </summary>
    public bool SemResultados => Resultados.Count == 0;

    public ReactiveCommand<Unit, Unit> AlternarSeletorCommand { get; }
    public ReactiveCommand<PluginIcone, Unit> InserirIconeCommand { get; }

    private void AtualizarResultados()
    {
        Resultados = PluginIcones.Buscar(Busca, Categoria);
        this.RaisePropertyChanged(nameof(SemResultados));
    }

    private void InserirIcone(PluginIcone icone)
    {
        // This guards against null written into Valor by a binding.
        var atual = Valor ?? string.Empty;
        // A caret beyond the text is pulled back. Example: caret 10 on a 4-character text gives 4.
        var posicao = Math.Clamp(CaretIndex, 0, atual.Length);
        // Não rachar um par substituto: se o cursor estiver entre o alto e o
        // baixo de um par, volta um lugar.
        if (posicao > 0 && posicao < atual.Length && char.IsLowSurrogate(atual[posicao])
            && char.IsHighSurrogate(atual[posicao - 1]))
            posicao--;
        // Example: "ab" with the caret at 1 gives "a" + icon + "b", and the caret lands at 1 plus
        // the icon's length.
        Valor = atual.Insert(posicao, icone.Texto);
        // O cursor fica logo depois do ícone inserido.
        CaretIndex = posicao + icone.Texto.Length;
        SeletorAberto = false;
        // Resetting Busca and Categoria triggers AtualizarResultados, so the next opening starts
        // from the unfiltered search.
        Busca = string.Empty;
        Categoria = "Todos";
    }
}
