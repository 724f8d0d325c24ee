using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime
{
    /// <summary>
    /// Uma pasta do catálogo que não virou plugin, com o motivo.
    /// </summary>
    public sealed class PluginCatalogFalha
    {
        public required string Caminho { get; init; }

        public required string Motivo { get; init; }
    }

    public sealed class PluginCatalogResultado
    {
        public required IReadOnlyList<InstalledPlugin> Plugins { get; init; }

        public required IReadOnlyList<PluginCatalogFalha> Falhas { get; init; }
    }

    /// <summary>
    /// Descoberta de plugins no disco.
    ///
    /// Lê, nesta ordem:
    /// <list type="number">
    /// <item><b>Embutidos</b> — uma subpasta por plugin.</item>
    /// <item><b>Instalados</b> — plugins/&lt;slug&gt;/&lt;versão&gt;/ ou plugins/&lt;slug&gt;/.</item>
    /// <item><b>Desenvolvimento</b> — cada pasta passada já é a de um plugin.</item>
    /// </list>
    /// Nos instalados vale a versão mais nova que tem manifesto. Mesmo Id em mais de uma origem:
    /// fica o de maior PluginOrigem.
    /// </summary>
    public static class PluginCatalog
    {
        public const string NomeManifesto = "plugin.json";

        public static PluginCatalogResultado Descobrir(
            string? pastaEmbutidos = null,
            string? pastaInstalados = null,
            IReadOnlyList<string>? pastasDesenvolvimento = null)
        {
            // Collects every valid plugin from all origins, duplicates included; precedence is
            // resolved only at the end.
            var achados = new List<InstalledPlugin>();
            var falhas = new List<PluginCatalogFalha>();

            // Null or blank folders are skipped. A folder that does not exist yields nothing and
            // records no failure.
            if (!string.IsNullOrWhiteSpace(pastaEmbutidos))
            {
                VarrerPastaDePlugins(pastaEmbutidos, PluginOrigem.Embutido, achados, falhas);
            }

            if (!string.IsNullOrWhiteSpace(pastaInstalados))
            {
                VarrerInstalados(pastaInstalados, achados, falhas);
            }

            // Each development folder is loaded as a plugin itself, not scanned for subfolders.
            foreach (var pasta in pastasDesenvolvimento ?? [])
            {
                CarregarUm(pasta, PluginOrigem.Desenvolvimento, achados, falhas);
            }

            return new PluginCatalogResultado
            {
                Plugins = ResolverPrecedencia(achados),
                Falhas = falhas
            };
        }

        private static void VarrerPastaDePlugins(
            string raiz, PluginOrigem origem,
            List<InstalledPlugin> achados, List<PluginCatalogFalha> falhas)
        {
            // Every subfolder is expected to be a plugin; one without plugin.json is recorded as a
            // failure.
            foreach (var pastaPlugin in ListarSubpastas(raiz, falhas))
            {
                CarregarUm(pastaPlugin, origem, achados, falhas);
            }
        }

        /// <summary>
        /// Instalados: plugins/&lt;slug&gt;/&lt;versão&gt;/, ou direto em plugins/&lt;slug&gt;/
        /// quando não há camada de versão. Havendo camada de versão, ela manda e a de cima é
        /// ignorada por completo.
        /// </summary>
        private static void VarrerInstalados(
            string raiz, List<InstalledPlugin> achados, List<PluginCatalogFalha> falhas)
        {
            foreach (var pastaSlug in ListarSubpastas(raiz, falhas))
            {
                // Da versão mais nova para a mais velha: vale a primeira que tem manifesto; falha é
                // nenhuma versão do slug ter manifesto.
                var disputantes = ListarSubpastas(pastaSlug, falhas)
                    .OrderByDescending(p => VersaoDaPasta(Path.GetFileName(p)))
                    .ThenByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // A slug with its own plugin.json and no subfolder holding one counts as
                // unversioned, so subfolders such as libs are not taken for versions.
                if (disputantes.Count == 0
                    || (File.Exists(Path.Combine(pastaSlug, NomeManifesto))
                        && !disputantes.Any(p => File.Exists(Path.Combine(p, NomeManifesto)))))
                {
                    // sem camada de versão
                    CarregarUm(pastaSlug, PluginOrigem.Instalado, achados, falhas);
                    continue;
                }

                // Equal versions are ordered by name descending, so "1.4-beta" is tried before
                // "1.4".
                var carregou = false;
                foreach (var pastaVersao in disputantes)
                {
                    if (!File.Exists(Path.Combine(pastaVersao, NomeManifesto)))
                    {
                        continue; // sem manifesto: tenta a próxima versão
                    }

                    // Only the newest version with plugin.json is loaded. If its manifest or entry
                    // file is invalid, that failure is recorded and older versions are not tried.
                    CarregarUm(pastaVersao, PluginOrigem.Instalado, achados, falhas);
                    carregou = true;
                    break;
                }

                if (!carregou)
                {
                    falhas.Add(new PluginCatalogFalha
                    {
                        Caminho = pastaSlug,
                        Motivo = "Nenhuma versão instalada tem plugin.json."
                    });
                }
            }
        }

        private static void CarregarUm(
            string pasta, PluginOrigem origem,
            List<InstalledPlugin> achados, List<PluginCatalogFalha> falhas)
        {
            var caminhoManifest = Path.Combine(pasta, NomeManifesto);
            try
            {
                // Checked before reading, so a missing manifest gets its own message instead of an
                // IOException text.
                if (!File.Exists(caminhoManifest))
                {
                    falhas.Add(new PluginCatalogFalha
                        { Caminho = pasta, Motivo = $"Não tem {NomeManifesto}." });
                    return;
                }

                var manifesto = PluginManifestReader.Parse(File.ReadAllText(caminhoManifest));
                var instalado = new InstalledPlugin { Manifesto = manifesto, PastaRaiz = pasta, Origem = origem };

                // The entry file and any declared panel must exist; a plugin missing either is not
                // listed.
                if (!File.Exists(instalado.CaminhoEntrada))
                {
                    falhas.Add(new PluginCatalogFalha
                    {
                        Caminho = caminhoManifest,
                        Motivo = $"A entrada '{manifesto.Entrada}' não existe na pasta do plugin."
                    });
                    return;
                }

                var painel = instalado.CaminhoPainel;
                if (painel != null && !File.Exists(painel))
                {
                    falhas.Add(new PluginCatalogFalha
                    {
                        Caminho = caminhoManifest,
                        Motivo = $"O painel '{manifesto.Painel}' não existe na pasta do plugin."
                    });
                    return;
                }

                achados.Add(instalado);
            }
            catch (Exception ex) when (ex is PluginManifestException or IOException or UnauthorizedAccessException)
            {
                // Other exception types propagate out of Descobrir.
                falhas.Add(new PluginCatalogFalha { Caminho = caminhoManifest, Motivo = ex.Message });
            }
        }

        /// <summary>
        /// Ids are compared ordinally, so ids that differ only in case are separate plugins. The
        /// highest PluginOrigem value wins. With equal origins, the stable sort keeps the copy
        /// found first. Output is sorted by Nome.
        /// </summary>
        private static List<InstalledPlugin> ResolverPrecedencia(List<InstalledPlugin> achados) =>
            achados
                .GroupBy(p => p.Manifesto.Id, StringComparer.Ordinal)
                .Select(g => g.OrderByDescending(p => (int)p.Origem).First())
                .OrderBy(p => p.Manifesto.Nome, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        private static List<string> ListarSubpastas(string raiz, List<PluginCatalogFalha> falhas)
        {
            try
            {
                // A missing folder returns an empty list without recording a failure.
                return Directory.Exists(raiz) ? Directory.EnumerateDirectories(raiz).ToList() : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                falhas.Add(new PluginCatalogFalha { Caminho = raiz, Motivo = $"Não deu para ler a pasta: {ex.Message}" });
                return [];
            }
        }

        /// <summary>Lê 1.4, 0.6.2, 7... como versão; pasta fora do padrão fica no 0.0 (perde para qualquer versão sã).</summary>
        private static Version VersaoDaPasta(string nome)
        {
            // Takes the leading digits and dots: "1.4-beta" gives "1.4", while "v2" gives nothing
            // and ends at 0.0.
            var digitos = new string(nome.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
            if (!Version.TryParse(digitos, out var versao))
            {
                // Version.TryParse needs at least two parts, so "7" is read here as 7.0.
                // "1.2.3.4.5", or a number too large for int, falls to 0.0.
                return int.TryParse(digitos, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var maior)
                    ? new Version(maior, 0)
                    : new Version(0, 0);
            }
            return versao;
        }
    }
}
