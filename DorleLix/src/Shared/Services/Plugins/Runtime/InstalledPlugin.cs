using System;
using System.IO;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime
{
    /// <summary>
    /// Um plugin descoberto no disco: manifesto validado + onde mora + de onde veio.
    /// </summary>
    public sealed class InstalledPlugin
    {
        /// <summary>
        /// Manifest paths use '/' as separator; the path properties below convert it to the
        /// platform separator.
        /// </summary>
        public required PluginManifest Manifesto { get; init; }

        /// <summary>
        /// Pasta do plugin no disco.
        /// </summary>
        public required string PastaRaiz { get; init; }

        /// <summary>
        /// Decides which copy is kept when the same Id is found in more than one origin.
        /// </summary>
        public required PluginOrigem Origem { get; init; }

        /// <summary>
        /// Arquivo de entrada resolvido na pasta do plugin (<c>&lt;PastaRaiz&gt;/&lt;Manifesto.Entrada&gt;</c>).
        /// </summary>
        public string CaminhoEntrada =>
            Path.Combine(PastaRaiz, Manifesto.Entrada.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// Pasta <c>libs</c> dentro da pasta do plugin.
        /// </summary>
        public string PastaBibliotecas => Path.Combine(PastaRaiz, "libs");

        /// <summary>
        /// Arquivo do painel na pasta do plugin — null quando o manifesto não declara <c>painel</c>.
        /// </summary>
        public string? CaminhoPainel
        {
            get
            {
                // When Painel is null, PastaDoPainel is also null, because Path.GetDirectoryName
                // returns null for null.
                var painel = Manifesto.Painel;
                // Recomputed on every read. Existence is checked by PluginCatalog when loading,
                // not here.
                return painel == null ? null : Path.Combine(PastaRaiz, painel.Replace('/', Path.DirectorySeparatorChar));
            }
        }

        /// <summary>
        /// Pasta onde fica o arquivo do painel — null quando não há painel.
        /// </summary>
        public string? PastaDoPainel => Path.GetDirectoryName(CaminhoPainel);
    }
}
