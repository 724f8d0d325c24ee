/*
 * Runs a plugin as a Python subprocess that talks to the app only through files in a fresh per-run
 * folder. ExecutarAsync checks the bundled runtime, creates the folder (first pruning that
 * plugin's day-old runs), converts image parameters, writes entrada.json, and launches Python with
 * the host script under a timeout linked to the caller's cancellation. Standard output and error
 * are collected for the log. After exit, LerResultado decides the outcome from saida.json and
 * saida.svg. The secret goes only through an environment variable, and expected failures come back
 * as PluginRunResult.Falha rather than exceptions.
 */
using System.IO;
using System.Text.Json;
using CliWrap;
using CliWrap.Buffered;
using static DorleLix.Modules.Shared.Utils.Common;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>
/// O jeito <b>Process</b> de executar um plugin: subprocesso Python + JSON em arquivo.
/// </summary>
public class PythonPluginHost
{
    /// <summary>
    /// Folder under the base directory that holds both the bundled Python and the host script.
    /// </summary>
    private const string PastaRecursos = "Resources";
    public const string VariavelSegredo = "DS5_PLUGIN_SEGREDO";

    private readonly string _pastaBase;

    /// <summary>
    /// Without an argument, paths resolve against the application's base directory; passing another
    /// folder redirects every derived path.
    /// </summary>
    public PythonPluginHost(string? pastaBase = null)
    {
        _pastaBase = pastaBase ?? AppDomain.CurrentDomain.BaseDirectory;
    }

    public string CaminhoPython => Path.Combine(_pastaBase, PastaRecursos, "Python", "python.exe");
    public string CaminhoHostScript => Path.Combine(_pastaBase, PastaRecursos, "Plugins", "ds5_host.py");
    /// <summary>
    /// ExecutarAsync checks this first, so a missing runtime fails before any run folder is
    /// created.
    /// </summary>
    public bool RuntimeDisponivel => File.Exists(CaminhoPython) && File.Exists(CaminhoHostScript);

    /// <summary>
    /// Every path derives from pastaExecucao, and the input path is both the host script's last
    /// argument and the file ExecutarAsync writes; folder X gives X\entrada.json, X\saida.json and
    /// X\saida.svg.
    /// </summary>
    public PluginLaunchPlan MontarPlano(InstalledPlugin plugin, string pastaExecucao)
    {
        return new PluginLaunchPlan
        {
            Executavel = CaminhoPython,
            // -I: modo isolado — sem variáveis de ambiente do usuário e sem sys.path vindo da máquina.
            // -B: não gera __pycache__ dentro do runtime que é empacotado com o app.
            Argumentos = new[] { "-I", "-B", CaminhoHostScript, Path.Combine(pastaExecucao, "entrada.json") },
            PastaDeTrabalho = pastaExecucao,
            CaminhoEntradaJson = Path.Combine(pastaExecucao, "entrada.json"),
            CaminhoSaidaJson = Path.Combine(pastaExecucao, "saida.json"),
            CaminhoSaidaSvg = Path.Combine(pastaExecucao, "saida.svg")
        };
    }

    public virtual async Task<PluginRunResult> ExecutarAsync(InstalledPlugin plugin, IReadOnlyDictionary<string, object?> valores,
        PluginRunContext contexto, CancellationToken cancelamento = default)
    {
        if (!RuntimeDisponivel)
            return PluginRunResult.Falha("O runtime de plugins não foi encontrado nesta instalação do TelraVik.");

        string pastaExecucao;
        PluginLaunchPlan plano;
        // Started before preparation, but the preparation failures below return without a
        // duration; only launch and result outcomes carry the elapsed time.
        var relogio = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Creating the folder, converting images and writing the input can each throw; the
            // catches below turn the expected kinds into failure results.
            pastaExecucao = CriarPastaDeExecucao(plugin.Manifesto.Id);
            plano = MontarPlano(plugin, pastaExecucao);
            // A conversão de imagens usa CPU e pode demorar; roda fora da thread que chamou.
            valores = await Task.Run(() => ConverterImagens(plugin.Manifesto, valores, pastaExecucao), cancelamento)
                .ConfigureAwait(false);
            File.WriteAllText(plano.CaminhoEntradaJson,
                MontarEntradaJson(plugin, valores, contexto, plano), Utf8SemBom);
        }
        catch (PluginImageException ex) { return PluginRunResult.Falha(ex.Message); }
        catch (OperationCanceledException) { return PluginRunResult.Falha("Geração cancelada."); }
        // Só as duas falhas de SO que a preparação do disco pode causar — pasta em
        // uso, sem permissão.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return PluginRunResult.Falha("Não foi possível preparar a execução do plugin: " + ex.Message); }

        var saidaPadrao = new System.Text.StringBuilder();
        var saidaErro = new System.Text.StringBuilder();
        // Cancels the process after the manifest's limit, e.g. TempoLimiteSegundos of 30 stops it
        // after 30 seconds; the linked source lets either the limit or the caller stop it.
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(plugin.Manifesto.TempoLimiteSegundos));
        using var combinado = CancellationTokenSource.CreateLinkedTokenSource(limite.Token, cancelamento);

        var comando = Cli.Wrap(plano.Executavel)
            .WithArguments(plano.Argumentos)
            .WithWorkingDirectory(plano.PastaDeTrabalho)
            // Código de saída fica por conta do JSON (ok/erro), não da exceção do CliWrap.
            .WithValidation(CommandResultValidation.None);

        // Both conditions are required: a non-empty secret and the "segredos" permission in the
        // manifest.
        if (!string.IsNullOrEmpty(contexto.Segredo) && plugin.Manifesto.Permissoes.Contains("segredos"))
            comando = comando.WithEnvironmentVariables(e => e.Set(VariavelSegredo, contexto.Segredo));

        CommandResult resultado;
        try
        {
            // Output is piped into the two builders as it arrives, so a cancelled or failed run
            // still reports whatever was written before it stopped.
            resultado = await (comando | (saidaPadrao, saidaErro))
                .ExecuteAsync(combinado.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            relogio.Stop();
            // The timeout source is checked to tell a time-out from a caller cancellation; if both
            // fired, the time-out message wins.
            bool foiTempo = limite.IsCancellationRequested;
            string msg = foiTempo
                ? $"O plugin passou de {plugin.Manifesto.TempoLimiteSegundos}s e foi interrompido."
                : "Geração cancelada.";
            return PluginRunResult.Falha(msg, JuntarLog(saidaPadrao, saidaErro), relogio.Elapsed);
        }
        catch (Exception ex)
        {
            relogio.Stop();
            return PluginRunResult.Falha("Não foi possível executar o plugin: " + ex.Message,
                JuntarLog(saidaPadrao, saidaErro), relogio.Elapsed);
        }

        relogio.Stop();
        return LerResultado(plano, resultado.ExitCode, JuntarLog(saidaPadrao, saidaErro), relogio.Elapsed);
    }

    /// <summary>
    /// Copy-on-write: the caller's dictionary is never modified, and it is returned as is when no
    /// parameter needed conversion.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ConverterImagens(
        PluginManifest manifesto,
        IReadOnlyDictionary<string, object?> valores,
        string pastaExecucao)
    {
        Dictionary<string, object?>? convertidos = null;
        foreach (var parametro in manifesto.Parametros)
        {
            // Converts only file parameters marked ConverterImagem whose value is a non-empty path
            // the converter recognises as an image; any other value passes through unchanged.
            if (parametro.Tipo != PluginParameterKind.Arquivo
                || !parametro.ConverterImagem
                || !valores.TryGetValue(parametro.Id, out var valor)
                || valor is not string caminho
                || string.IsNullOrEmpty(caminho)
                || !PluginImageConverter.EhImagem(caminho))
                continue;

            // Copies the whole input on the first conversion, so later conversions and untouched
            // values end up in the same copy.
            convertidos ??= new Dictionary<string, object?>(valores);
            convertidos[parametro.Id] = PluginImageConverter.Converter(caminho, pastaExecucao, parametro.Id);
        }
        return convertidos ?? valores;
    }

    private static string MontarEntradaJson(InstalledPlugin plugin, IReadOnlyDictionary<string, object?> valores,
        PluginRunContext contexto, PluginLaunchPlan plano)
    {
        // apiVersion joins the manifest's major and minor numbers, e.g. 1 and 2 become "1.2"; the
        // output paths tell the host script where to write.
        var envelope = new Dictionary<string, object?>
        {
            ["apiVersion"] = $"{plugin.Manifesto.ApiMajor}.{plugin.Manifesto.ApiMinor}",
            ["plugin"] = new Dictionary<string, object?>
            {
                ["id"] = plugin.Manifesto.Id,
                ["nome"] = plugin.Manifesto.Nome,
                ["versao"] = plugin.Manifesto.Versao,
                ["pasta"] = plugin.PastaRaiz,
                ["entrada"] = plugin.CaminhoEntrada,
                ["libs"] = plugin.PastaBibliotecas,
                ["permissoes"] = plugin.Manifesto.Permissoes
            },
            ["saidaJson"] = plano.CaminhoSaidaJson,
            ["saidaSvg"] = plano.CaminhoSaidaSvg,
            ["parametros"] = valores.ToDictionary(p => p.Key, p => p.Value),
            ["contexto"] = MontarContexto(contexto, plugin.Manifesto.Permissoes)
        };
        return JsonSerializer.Serialize(envelope);
    }

    /// <summary>
    /// Only permitted data enters the context; without "areaTrabalho" the plugin receives an empty
    /// object.
    /// </summary>
    private static Dictionary<string, object?> MontarContexto(PluginRunContext contexto, IReadOnlyList<string> permissoes)
    {
        var dados = new Dictionary<string, object?>();
        if (permissoes.Contains("areaTrabalho"))
            dados["areaTrabalho"] = new Dictionary<string, object?>
            {
                ["larguraMm"] = contexto.AreaLarguraMm,
                ["alturaMm"] = contexto.AreaAlturaMm
            };
        // segredo nunca entra no JSON — só pela variável de ambiente DS5_PLUGIN_SEGREDO.
        return dados;
    }

    /// <summary>
    /// The exit code matters only when saida.json is missing: zero means no result was produced,
    /// any other value is reported as an error code.
    /// </summary>
    private static PluginRunResult LerResultado(PluginLaunchPlan plano, int codigoSaida, string log, TimeSpan duracao)
    {
        if (!File.Exists(plano.CaminhoSaidaJson))
            return PluginRunResult.Falha(
                codigoSaida == 0 ? "O plugin terminou sem gerar resultado." : $"O plugin terminou com erro (código {codigoSaida}).",
                log, duracao);

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(plano.CaminhoSaidaJson));
            var raiz = doc.RootElement;
            // Only a literal JSON true counts as success; "ok": 1 or "ok": "true" is treated as
            // failure.
            var ok = raiz.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            if (!ok)
                return PluginRunResult.Falha(
                    raiz.TryGetProperty("erro", out var erroEl) && erroEl.ValueKind == JsonValueKind.String ? erroEl.GetString()! : "O plugin não conseguiu gerar o desenho.",
                    log, duracao);
            // Success also requires the SVG file on disk, since the caller uses its path.
            if (!File.Exists(plano.CaminhoSaidaSvg))
                return PluginRunResult.Falha("O plugin disse que deu certo, mas não gravou o SVG.", log, duracao);
            return new PluginRunResult { Ok = true, CaminhoSvg = plano.CaminhoSaidaSvg, Log = log, Duracao = duracao };
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return PluginRunResult.Falha("A resposta do plugin veio ilegível: " + ex.Message, log, duracao);
        }
    }

    /// <summary>
    /// Standard output comes before standard error, each trimmed at the end; an empty stream is
    /// skipped, so two empty streams yield an empty string.
    /// </summary>
    private static string JuntarLog(System.Text.StringBuilder saidaPadrao, System.Text.StringBuilder saidaErro)
    {
        var partes = new List<string>();
        if (saidaPadrao.Length > 0) partes.Add(saidaPadrao.ToString().TrimEnd());
        if (saidaErro.Length > 0) partes.Add(saidaErro.ToString().TrimEnd());
        return string.Join(Environment.NewLine, partes);
    }

    /// <summary>Pasta por execução. Limpar só o próprio plugin evita apagar execuções simultâneas de outros.</summary>
    internal static string CriarPastaDeExecucao(string pluginId)
    {
        // Each plugin has its own subfolder, so pruning touches only that plugin's runs.
        string raiz = Path.Combine(CaminhosDiretorios.PluginsTemp, pluginId);
        LimparExecucoesAntigas(raiz);
        // A millisecond timestamp plus the first 8 hex characters of a GUID keeps names unique
        // when runs start in the same millisecond.
        string pasta = Path.Combine(raiz, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N").Substring(0, 8)}");
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    private static void LimparExecucoesAntigas(string raiz)
    {
        try
        {
            if (!Directory.Exists(raiz)) return;
            // Runs whose folder was last written more than one day ago are deleted; a folder that
            // is in use or locked is left for a later run.
            var limite = DateTime.UtcNow.AddDays(-1);
            foreach (var pasta in Directory.EnumerateDirectories(raiz))
            {
                try { if (Directory.GetLastWriteTimeUtc(pasta) < limite) Directory.Delete(pasta, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* em uso — paciência */ }
            }
        }
        catch (Exception) { /* limpeza é cortesia, nunca uma razão para falhar */ }
    }

    /// <summary>
    /// UTF-8 without a byte order mark, so entrada.json begins directly with the JSON text.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8SemBom = new(encoderShouldEmitUTF8Identifier: false);
}
