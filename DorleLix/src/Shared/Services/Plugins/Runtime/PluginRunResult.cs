namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>Resultado de uma execução de plugin.</summary>
public sealed class PluginRunResult
{
    public required bool Ok { get; init; }
    /// <summary>SVG gerado (caminho do arquivo), quando <see cref="Ok"/>.</summary>
    public string? CaminhoSvg { get; init; }
    public string? Erro { get; init; }
    /// <summary>Saída completa do processo, para o painel de log.</summary>
    public string Log { get; init; } = string.Empty;
    public TimeSpan Duracao { get; init; }

    /// <summary>
    /// A failure never carries CaminhoSvg. Log and Duracao are kept so partial output still reaches
    /// the log.
    /// </summary>
    public static PluginRunResult Falha(string erro, string log = "", TimeSpan duracao = default)
        => new() { Ok = false, Erro = erro, Log = log, Duracao = duracao };
}

/// <summary>Plano de lançamento separado da execução, para não depender de um Python real em teste.</summary>
public sealed class PluginLaunchPlan
{
    public required string Executavel { get; init; }
    public required IReadOnlyList<string> Argumentos { get; init; }
    public required string PastaDeTrabalho { get; init; }
    /// <summary>
    /// Only the input path goes on the command line. Both output paths reach the script inside
    /// entrada.json.
    /// </summary>
    public required string CaminhoEntradaJson { get; init; }
    public required string CaminhoSaidaJson { get; init; }
    public required string CaminhoSaidaSvg { get; init; }
}
