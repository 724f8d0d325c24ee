using System;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>Erro ao carregar ou mostrar uma imagem de plugin.</summary>
public sealed class PluginImageException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception attached.
    /// </summary>
    public PluginImageException(string message) : base(message)
    {
    }
}
