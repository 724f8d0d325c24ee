using System;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>
/// Toda falha ao ler o plugin.json carrega a mensagem que o usuário vê.
/// </summary>
public class PluginManifestException : Exception
{
	/// <summary>
	/// The message is shown to the user verbatim.
	/// </summary>
	public PluginManifestException(string message) : base(message)
	{
	}

	/// <summary>
	/// inner keeps the underlying failure.
	/// </summary>
	public PluginManifestException(string message, Exception inner) : base(message, inner)
	{
	}
}
