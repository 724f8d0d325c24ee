using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>
/// Campo de caminho do manifesto (<see cref="PluginParameterKind.Arquivo"/>):
/// o operador escolhe o arquivo antes de rodar, e o plugin recebe o caminho.
/// O campo tem o caminho escolhido, as extensões aceitas e o comando de limpar.
/// </summary>
public class PluginFileFieldViewModel : PluginFieldViewModel
{
    /// <summary>
    /// Caminho is never given an initial value, so the field starts with no file and the script
    /// receives null.
    /// </summary>
    public PluginFileFieldViewModel(PluginParameter parametro) : base(parametro)
    {
        Extensoes = parametro.Extensoes;

        // Ignora o disparo inicial da assinatura: só notifica quando o valor muda.
        this.WhenAnyValue(x => x.Caminho)
            .Skip(1)
            .Subscribe(_ =>
            {
                // NomeExibido and TemArquivo are computed from Caminho, so their changes are
                // raised by hand.
                this.RaisePropertyChanged(nameof(NomeExibido));
                this.RaisePropertyChanged(nameof(TemArquivo));
                // TemPadrao is false, so AlteradoDoPadrao stays false here. ValorAlterado still
                // fires.
                NotificarValorAlterado();
            });

        // Setting Caminho to null goes through the subscription above, so the name, flag and event
        // all update.
        LimparCommand = ReactiveCommand.Create(() => { Caminho = null; });
    }

    /// <summary>
    /// O caminho escolhido, <c>null</c> quando ainda não escolheu nada — o
    /// <see cref="ValorParaScript"/> leva o texto direto.
    /// </summary>
    [Reactive]
    public string? Caminho { get; set; }

    public ReactiveCommand<Unit, Unit> LimparCommand { get; }

    /// <inheritdoc cref="PluginParameter.Extensoes"/>
    public IReadOnlyList<string> Extensoes { get; }

    /// <summary>
    /// Se há um arquivo escolhido.
    /// </summary>
    public bool TemArquivo => !string.IsNullOrEmpty(Caminho);

    /// <summary>Só o nome do arquivo, ou o aviso de que nenhum foi escolhido.</summary>
    public string NomeExibido => !string.IsNullOrEmpty(Caminho)
        ? System.IO.Path.GetFileName(Caminho)
        : "Nenhum arquivo escolhido";

    /// <inheritdoc />
    public override object? ValorParaScript => Caminho;

    /// <summary>
    /// O arquivo não tem padrão para o Restaurar — é uma escolha do operador.
    /// </summary>
    public override bool TemPadrao => false;
}
