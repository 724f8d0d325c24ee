namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>Uma opção de um parâmetro do tipo lista.</summary>
public sealed class PluginChoice
{
    public required string Valor { get; init; }
    public required string Rotulo { get; init; }
}

/// <summary>
/// Um parâmetro que o plugin quer oferecer ao usuário.
/// </summary>
public sealed class PluginParameter
{
    public required string Id { get; init; }
    public required PluginParameterKind Tipo { get; init; }
    public required string Rotulo { get; init; }
    public string? Ajuda { get; init; }
    public string? Unidade { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Passo { get; init; }
    public int? Casas { get; init; }
    public object? Padrao { get; init; }
    /// <summary>
    /// Defaults to an empty list, never null, so a parameter without options can be enumerated
    /// directly.
    /// </summary>
    public IReadOnlyList<PluginChoice> Opcoes { get; init; } = Array.Empty<PluginChoice>();
    /// <summary>Id de um parâmetro do tipo lista do qual este lê suas opções.</summary>
    public string? OpcoesDe { get; init; }
    public bool MultiLinha { get; init; }
    public IReadOnlyList<string> Extensoes { get; init; } = Array.Empty<string>();
    public bool Avancado { get; init; }
    public bool RecolhidoPadrao { get; init; }
    public bool Icones { get; init; }
    public PluginCondition? IconesSe { get; init; }
    /// <summary>Imagem escolhida aqui vira SVG antes de o plugin rodar.</summary>
    public bool ConverterImagem { get; init; }
    public PluginCondition? VisivelSe { get; init; }
}

/// <summary>
/// Contexto que o aplicativo <b>oferece</b> ao plugin. Cada campo só chega ao plugin se a
/// permissão correspondente tiver sido declarada.
/// </summary>
public sealed class PluginRunContext
{
    /// <summary>
    /// Sent to the plugin only when the manifest declares the areaTrabalho permission.
    /// </summary>
    public double AreaLarguraMm { get; init; }
    public double AreaAlturaMm { get; init; }
    /// <summary>Segredo do plugin (senha/token). Vai por variável de ambiente, nunca por argumento.</summary>
    public string? Segredo { get; init; }
}
