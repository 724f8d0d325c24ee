/*
 * Runs one installed script plugin from its form, using the Python host with a context that
 * carries the work area size in millimetres and, when permitted, the stored secret, then shows the
 * resulting SVG as a preview that can be sent to the work area or inserted into the document. Runs
 * are numbered and each new run cancels the previous token, so only the latest run applies its
 * result. When the manifest enables generating while typing, form changes are throttled into live
 * runs, and replaced preview folders are deleted. An optional web panel posts SVGs that are
 * validated, written to disk, sent or queued for insertion, and answered by request id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Pages.Plugins.Form;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Plugins;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using static DorleLix.Modules.Shared.Utils.Common;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using EnvGlobals = DorleLix.Modules.Shared.Utils.Globals;

namespace DorleLix.Modules.Shared.Pages.Plugins;

public class ScriptPluginViewModel : Modules.Shared.ViewModels.ViewModelBase
{
    private readonly PythonPluginHost _host;
    /// <summary>
    /// Called at every run and every panel request, so the area size and secret are read fresh each
    /// time; it defaults to MontarContextoDoModuloAtivo when no provider is passed in.
    /// </summary>
    private readonly Func<PluginRunContext> _provedorDeContexto;
    /// <summary>
    /// Token source of the most recent run; CancelarCommand and the next GerarAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _geracaoEmCurso;

    public static readonly TimeSpan PausaDeDigitacaoPadrao = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Incremented when each run starts; a run applies its result only if its number is still
    /// current. Example: run 1 starts, run 2 starts (counter 2), run 1 returns with 1 ≠ 2 and
    /// leaves the state alone.
    /// </summary>
    private int _numeroDaGeracao;
    /// <summary>
    /// Set when the current preview was sent or inserted, so a live regeneration keeps its folder
    /// instead of deleting it.
    /// </summary>
    private bool _previaFoiUsada;
    /// <summary>
    /// Panel request ids awaiting the host's insertion report, answered oldest first by
    /// RelatarFalhaDeInsercao and RelatarInsercaoConcluida.
    /// </summary>
    private readonly Queue<int> _insercoesDoPainel = new();

    public ScriptPluginViewModel(
        InstalledPlugin plugin,
        PythonPluginHost host,
        IFileDialogService? dialogoArquivo = null,
        Func<PluginRunContext>? provedorDeContexto = null,
        IScheduler? agendador = null,
        TimeSpan? pausaDeDigitacao = null)
    {
        Plugin = plugin;
        _host = host;
        _provedorDeContexto = provedorDeContexto ?? MontarContextoDoModuloAtivo;

        Formulario = new PluginFormViewModel(plugin.Manifesto, dialogoArquivo);

        // Only a manifest permission "segredos" loads the secret state here and puts the secret
        // into the run context.
        PedeSegredo = plugin.Manifesto.Permissoes.Contains("segredos");
        if (PedeSegredo)
            AtualizarEstadoDoSegredo();

        GerarCommand = ReactiveCommand.CreateFromTask(GerarAsync, Formulario.WhenAnyValue(x => x.PodeGerar));
        CancelarCommand = ReactiveCommand.Create(
            () => _geracaoEmCurso?.Cancel(),
            this.WhenAnyValue(x => x.EstaGerando));

        // Send and insert need a path that is not stale; after a form edit, PreviaDesatualizada
        // disables both until the next successful run.
        var previaPronta = this.WhenAnyValue(
            x => x.CaminhoSvgGerado, x => x.PreviaDesatualizada,
            (caminho, desatualizada) => !string.IsNullOrEmpty(caminho) && !desatualizada);

        EnviarParaAreaCommand = ReactiveCommand.Create(
            () => { _previaFoiUsada = true; EnviarParaAreaSolicitado?.Invoke(CaminhoSvgGerado); }, previaPronta);
        InserirNoDocumentoCommand = ReactiveCommand.Create(
            () => { _previaFoiUsada = true; InserirNoDocumentoSolicitado?.Invoke(CaminhoSvgGerado); }, previaPronta);

        // A plugin with a panel opens in editor mode; the toggle's enablement is a fixed value
        // because TemPainel depends only on the plugin.
        ModoEditor = TemPainel;
        AlternarModoCommand = ReactiveCommand.Create(
            () => { ModoEditor = !ModoEditor; }, Observable.Return(TemPainel));

        SalvarSegredoCommand = ReactiveCommand.Create(
            SalvarSegredo, this.WhenAnyValue(x => x.SegredoEntrada, t => !string.IsNullOrWhiteSpace(t)));
        LimparSegredoCommand = ReactiveCommand.Create(LimparSegredo);

        // Edits mark the preview stale only when one exists; with no preview the flag stays false.
        Formulario.Alterado += () => PreviaDesatualizada = TemPrevia;
        // The computed properties below have no setters, so their change notifications are raised
        // whenever their inputs change.
        this.WhenAnyValue(x => x.PreviaDesatualizada).Subscribe(_ => this.RaisePropertyChanged(nameof(MostrarEtiquetaDesatualizada)));
        this.WhenAnyValue(x => x.EstaGerando).Subscribe(_ => this.RaisePropertyChanged(nameof(MostrarAtualizando)));
        this.WhenAnyValue(x => x.ErroMensagem, x => x.Formulario.PodeGerar).Subscribe(_ => this.RaisePropertyChanged(nameof(MostrarRodape)));

        if (GerarAoDigitar)
        {
            // Each form change restarts the timer, and a run starts only after a full pause.
            // Example: edits at 0, 100 and 200 ms with the 300 ms default give a single run near
            // 500 ms.
            Observable
                .FromEvent(h => Formulario.Alterado += h, h => Formulario.Alterado -= h)
                .Throttle(pausaDeDigitacao ?? PausaDeDigitacaoPadrao, agendador ?? RxApp.MainThreadScheduler)
                .Subscribe(_ => AtualizarPreviaAoVivo());
        }
    }

    public bool GerarAoDigitar => Plugin.Manifesto.GerarAoDigitar;
    /// <summary>
    /// The stale tag is hidden in live mode because the preview refreshes itself.
    /// </summary>
    public bool MostrarEtiquetaDesatualizada => PreviaDesatualizada && !GerarAoDigitar;
    public bool MostrarAtualizando => EstaGerando && GerarAoDigitar;

    /// <summary>
    /// In live mode the footer appears only for an error or when the form cannot generate; in
    /// manual mode it always shows.
    /// </summary>
    public bool MostrarRodape => !GerarAoDigitar || !string.IsNullOrEmpty(ErroMensagem) || !Formulario.PodeGerar;

    public void AoAbrir()
    {
        // Produces the first live preview when the page opens, unless a preview exists or a run is
        // already going.
        if (GerarAoDigitar && !TemPrevia && !EstaGerando)
            AtualizarPreviaAoVivo();
    }

    public InstalledPlugin Plugin { get; }
    public PluginFormViewModel Formulario { get; }

    public string Titulo => Plugin.Manifesto.Nome;
    public string Descricao => Plugin.Manifesto.Descricao;
    public string Autor => Plugin.Manifesto.Autor;
    public string Versao => Plugin.Manifesto.Versao;
    public bool EhDeDesenvolvimento => Plugin.Origem == PluginOrigem.Desenvolvimento;

    [Reactive] public bool EstaGerando { get; private set; }
    [Reactive] public string? CaminhoSvgGerado { get; private set; }
    public bool TemPrevia => !string.IsNullOrEmpty(CaminhoSvgGerado);
    [Reactive] public bool PreviaDesatualizada { get; private set; }
    [Reactive] public string ErroMensagem { get; private set; } = string.Empty;
    [Reactive] public string Log { get; private set; } = string.Empty;
    [Reactive] public string ResumoUltimaExecucao { get; private set; } = string.Empty;
    public bool TemLog => !string.IsNullOrEmpty(Log);

    public bool TemPainel => Plugin.CaminhoPainel is not null;

    [Reactive] public bool ModoEditor { get; private set; }

    [Reactive] public string PainelAviso { get; private set; } = string.Empty;

    public ReactiveCommand<Unit, Unit> AlternarModoCommand { get; }

    public string? PainelUrl => TemPainel
        ? PluginPanelProtocol.Url(Plugin.Manifesto.Id, Plugin.CaminhoPainel!)
        : null;

    public string? PainelPasta => Plugin.PastaDoPainel;

    public string? PainelHost => TemPainel
        ? PluginPanelProtocol.HostVirtual(Plugin.Manifesto.Id)
        : null;

    public string? PainelOrigem => TemPainel
        ? PluginPanelProtocol.Origem(Plugin.Manifesto.Id)
        : null;

    /// <summary>
    /// Script for the panel page: each enviarSvg call gets the next numeric id, its promise is kept
    /// in a map, and a host message with that id resolves or rejects it by its ok flag; the
    /// function is exposed on a frozen, non-writable global object.
    /// </summary>
    public string PainelScript => @"(() => {
  ""use strict"";
  if (!window.chrome || !window.chrome.webview) return;
  const pendentes = new Map();
  let proximo = 0;
  window.chrome.webview.addEventListener(""message"", (evento) => {
    const resposta = evento.data;
    if (!resposta || typeof resposta.id !== ""number"") return;
    const pedido = pendentes.get(resposta.id);
    if (!pedido) return;
    pendentes.delete(resposta.id);
    if (resposta.ok) pedido.resolve();
    else pedido.reject(new Error(resposta.erro || ""O TelraVik não conseguiu usar o desenho.""));
  });
  const enviarSvg = (svg, modo) => new Promise((resolve, reject) => {
    const id = ++proximo;
    pendentes.set(id, { resolve, reject });
    window.chrome.webview.postMessage({ tipo: ""enviarSvg"", id, modo, svg });
  });
  Object.defineProperty(globalThis, ""ds5"", {
    value: Object.freeze({ enviarSvg }),
    configurable: false,
    writable: false,
  });
})();";

    public event Action<string>? RespostaParaPainel;

    /// <summary>
    /// A panel failure shows its message and falls back to the form mode.
    /// </summary>
    public void RelatarFalhaDoPainel(string mensagem)
    {
        PainelAviso = mensagem;
        ModoEditor = false;
    }

    public async Task ReceberMensagemDoPainelAsync(string json)
    {
        // Unparsable messages get no answer; any later exception other than cancellation is
        // answered with a generic failure so the page's promise is settled.
        if (!PluginPanelProtocol.TryParse(json, out var pedido) || pedido is null)
            return;

        try
        {
            await TratarPedidoDoPainelAsync(pedido);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ResponderAoPainel(pedido.Id, false, "Não foi possível usar o desenho recebido do editor.");
        }
    }

    private async Task TratarPedidoDoPainelAsync(PluginPanelRequest pedido)
    {
        var contexto = _provedorDeContexto();
        // The SVG is checked against the current area size; a warning text rejects the request
        // with that text.
        var aviso = PluginPanelProtocol.ValidarSvg(pedido.Svg, contexto.AreaLarguraMm, contexto.AreaAlturaMm);
        if (aviso is not null)
        {
            ResponderAoPainel(pedido.Id, false, aviso);
            return;
        }

        string caminho;
        try
        {
            caminho = await Task.Run(() => GravarSvgDoPainel(pedido.Svg));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ResponderAoPainel(pedido.Id, false, "Não foi possível preparar o desenho: " + ex.Message);
            return;
        }

        // Mode "novo" goes to the work area and is answered at once; any other mode is treated as
        // an insertion.
        if (pedido.Modo == "novo")
        {
            EnviarParaAreaSolicitado?.Invoke(caminho);
            ResponderAoPainel(pedido.Id, true);
            return;
        }

        if (InserirNoDocumentoSolicitado is null)
        {
            ResponderAoPainel(pedido.Id, false, "Não foi possível inserir o desenho no documento atual.");
            return;
        }

        // Queued before raising the event so that a report made during the handler call already
        // finds this id.
        _insercoesDoPainel.Enqueue(pedido.Id);
        InserirNoDocumentoSolicitado(caminho);
    }

    private static string GravarSvgDoPainel(string svg)
    {
        // Each panel SVG gets its own run folder and is written as UTF-8 without a byte order
        // mark.
        var pasta = PythonPluginHost.CriarPastaDeExecucao("painel");
        var caminho = Path.Combine(pasta, "desenho.svg");
        File.WriteAllText(caminho, svg, new System.Text.UTF8Encoding(false));
        return caminho;
    }

    private void ResponderAoPainel(int id, bool ok, string? erro = null)
        => RespostaParaPainel?.Invoke(PluginPanelProtocol.Resposta(id, ok, erro));

    public bool PedeSegredo { get; }

    [Reactive] public string SegredoEntrada { get; set; } = string.Empty;
    [Reactive] public bool SegredoConfigurado { get; private set; }
    [Reactive] public string SegredoDica { get; private set; } = string.Empty;

    public ReactiveCommand<Unit, Unit> SalvarSegredoCommand { get; }
    public ReactiveCommand<Unit, Unit> LimparSegredoCommand { get; }

    public ReactiveCommand<Unit, Unit> GerarCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelarCommand { get; }
    public ReactiveCommand<Unit, Unit> EnviarParaAreaCommand { get; }
    public ReactiveCommand<Unit, Unit> InserirNoDocumentoCommand { get; }

    public event Action<string>? EnviarParaAreaSolicitado;
    public event Action<string>? InserirNoDocumentoSolicitado;

    public void RelatarFalhaDeInsercao(string mensagem)
    {
        ErroMensagem = mensagem;

        // The error is shown either way; the oldest pending panel insertion, if any, receives the
        // failure.
        if (_insercoesDoPainel.TryDequeue(out var id))
            ResponderAoPainel(id, false, mensagem);
    }

    public void RelatarInsercaoConcluida()
    {
        if (_insercoesDoPainel.TryDequeue(out var id))
            ResponderAoPainel(id, true);
    }

    private async void AtualizarPreviaAoVivo()
    {
        // Live runs are skipped while the form cannot generate; exceptions become an error message
        // and clear the busy flag.
        if (!Formulario.PodeGerar)
            return;

        try
        {
            await GerarAsync();
        }
        catch (Exception ex)
        {
            ErroMensagem = "Não foi possível atualizar a prévia: " + ex.Message;
            EstaGerando = false;
        }
    }

    private async System.Threading.Tasks.Task GerarAsync()
    {
        // The previous run is cancelled before the new token replaces it.
        _geracaoEmCurso?.Cancel();
        var cts = new CancellationTokenSource();
        _geracaoEmCurso = cts;

        var numero = ++_numeroDaGeracao;
        ErroMensagem = string.Empty;
        EstaGerando = true;

        PluginRunResult resultado;
        try
        {
            // Form values and context are taken when the run starts, so later edits need another
            // run.
            resultado = await _host.ExecutarAsync(Plugin, Formulario.ColetarValores(), _provedorDeContexto(), cts.Token);
        }
        catch
        {
            // Only the latest run clears the busy flag, so an older run failing does not hide a
            // newer run's progress.
            if (numero == _numeroDaGeracao) EstaGerando = false;
            throw;
        }

        if (numero != _numeroDaGeracao)
            return;

        AplicarResultado(resultado);
        EstaGerando = false;
    }

    private void AplicarResultado(PluginRunResult resultado)
    {
        Log = resultado.Log;
        // TemLog is derived from Log, so its notification is raised by hand.
        this.RaisePropertyChanged(nameof(TemLog));
        // Example: a 1.26 s successful run shows "Gerado em 1.3s", with the decimal separator
        // following the current culture.
        ResumoUltimaExecucao = $"{(resultado.Ok ? "Gerado" : "Falhou")} em {resultado.Duracao.TotalSeconds:0.0}s";

        if (resultado.Ok)
        {
            // Previous path and usage flag are captured before being reset so the replaced folder
            // can be judged.
            var anterior = CaminhoSvgGerado;
            var havia = _previaFoiUsada;
            PreviaDesatualizada = false;
            _previaFoiUsada = false;

            CaminhoSvgGerado = resultado.CaminhoSvg;
            this.RaisePropertyChanged(nameof(TemPrevia));

            // Only live mode deletes the replaced preview, and only when it was never sent or
            // inserted.
            if (GerarAoDigitar && !havia)
                DescartarPreviaSubstituida(anterior, resultado.CaminhoSvg);
        }
        else
        {
            ErroMensagem = resultado.Erro ?? "O plugin não conseguiu gerar o desenho.";
            // A failed run keeps the old preview but marks it stale if one exists.
            PreviaDesatualizada = TemPrevia;
        }
    }

    private static void DescartarPreviaSubstituida(string? caminhoAnterior, string? caminhoAtual)
    {
        // Nothing is deleted without a previous path or when the new run returned the same path.
        if (string.IsNullOrEmpty(caminhoAnterior) || caminhoAnterior == caminhoAtual)
            return;

        try
        {
            var pasta = Path.GetDirectoryName(Path.GetFullPath(caminhoAnterior));
            // The root gets exactly one trailing separator, so a sibling folder sharing the prefix
            // does not match; the prefix check is case-insensitive and the whole containing folder
            // is deleted, while IO or access errors leave it in place.
            var raiz = Path.GetFullPath(CaminhosDiretorios.PluginsTemp).TrimEnd(Path.DirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;

            if (pasta == null || !pasta.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                return;

            if (Directory.Exists(pasta))
                Directory.Delete(pasta, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private PluginRunContext MontarContextoDoModuloAtivo()
    {
        // Area size follows the current machine type; the secret is read only when the manifest
        // asks for it.
        var (largura, altura) = Features.Svg.SvgCanvasArea.GetAreaMm(EnvGlobals.CurrentMachineTypeEnum);
        return new PluginRunContext
        {
            AreaLarguraMm = largura,
            AreaAlturaMm = altura,
            Segredo = PedeSegredo ? PluginSecretStore.Ler(Plugin.Manifesto.Id) : null,
        };
    }

    private void SalvarSegredo()
    {
        PluginSecretStore.Gravar(Plugin.Manifesto.Id, SegredoEntrada);
        // The input is cleared after storing, and the configured flag and hint are refreshed from
        // the store.
        SegredoEntrada = string.Empty;
        AtualizarEstadoDoSegredo();
    }

    private void LimparSegredo()
    {
        // Storing null for the plugin id removes the saved secret.
        PluginSecretStore.Gravar(Plugin.Manifesto.Id, null);
        AtualizarEstadoDoSegredo();
    }

    private void AtualizarEstadoDoSegredo()
    {
        SegredoConfigurado = PluginSecretStore.TemSegredo(Plugin.Manifesto.Id);
        SegredoDica = PluginSecretStore.Dica(Plugin.Manifesto.Id);
    }
}
