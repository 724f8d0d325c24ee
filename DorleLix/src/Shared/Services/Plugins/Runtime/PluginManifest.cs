using System;
using System.Collections.Generic;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>
/// Manifesto de um plugin (o plugin.json), com os campos já interpretados.
/// </summary>
public sealed class PluginManifest
{
	/// <summary>
	/// The runtime declares API version 1.0 as supported.
	/// </summary>
	public const int ApiMajorSuportada = 1;

	public const int ApiMinorSuportada = 0;

	public required string Id { get; init; }
	public required int ApiMajor { get; init; }
	public required int ApiMinor { get; init; }
	public required string Nome { get; init; }
	/// <summary>
	/// Optional. It is empty when absent, never null.
	/// </summary>
	public string Autor { get; init; } = string.Empty;
	public required string Descricao { get; init; }
	public required string Versao { get; init; }
	/// <summary>
	/// Puzzle is the fallback when the manifest names no icon.
	/// </summary>
	public PackIconLucideKind Icone { get; init; } = PackIconLucideKind.Puzzle;
	/// <summary>
	/// Stored as text and not parsed here.
	/// </summary>
	public string CorDestaque { get; init; } = "#4B5563";
	/// <summary>
	/// The entry file defaults to "main.py".
	/// </summary>
	public string Entrada { get; init; } = "main.py";
	/// <summary>
	/// Missing lists stay empty instead of null.
	/// </summary>
	public IReadOnlyList<string> Permissoes { get; init; } = [];
	/// <summary>
	/// The time limit is in seconds and defaults to 30.
	/// </summary>
	public int TempoLimiteSegundos { get; init; } = 30;
	public IReadOnlyList<PluginParameter> Parametros { get; init; } = [];

	/// <summary>
	/// Arquivo de painel do plugin (ex.: "painel.py"). Opcional.
	/// </summary>
	public string? Painel { get; init; }

	/// <summary>
	/// Estilo de exibição do resultado: "padrao" ou "linhas".
	/// </summary>
	public string Estilo { get; init; } = EstiloPadrao;
	/// <summary>
	/// Estilo is a free string. Only these two values are named here.
	/// </summary>
	public const string EstiloPadrao = "padrao";
	public const string EstiloLinhas = "linhas";

	/// <summary>
	/// Gera o resultado enquanto o usuário digita. Opcional.
	/// </summary>
	public bool GerarAoDigitar { get; init; }

	/// <summary>
	/// Indica se o plugin fica restrito à conta própria do produto. Default
	/// <c>false</c>.
	/// </summary>
	public bool RestritoAContaDue { get; init; }
}

/// <summary>
/// Permissões que o plugin pode declarar no manifesto.
/// </summary>
public static class PluginPermissoes
{
	/// <summary>Permissão de área de trabalho.</summary>
	public const string AreaTrabalho = "areaTrabalho";

	/// <summary>Permissão de acesso a segredos.</summary>
	public const string Segredos = "segredos";

	/// <summary>Prefixo das permissões de rede (ex.: "rede:host").</summary>
	public const string PrefixoRede = "rede:";

	/// <summary>Indica se o valor é uma permissão que o runtime conhece.</summary>
	public static bool EhConhecida(string permissao) =>
		permissao is AreaTrabalho or Segredos
		|| (permissao.StartsWith(PrefixoRede, StringComparison.Ordinal)
			&& permissao.Length > PrefixoRede.Length);
}
