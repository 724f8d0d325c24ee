using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SkiaSharp;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime
{
    public static partial class InstalledFontFamilies
    {
        /// <summary>
        /// Famílias instaladas, lidas uma vez por sessão — fonte instalada depois de iniciado o
        /// editor só aparece reabrindo.
        /// </summary>
        public static IReadOnlyList<string> Listar() => Cache.Value;

        /// <summary>
        /// As duas pastas do padrão do Windows. Pasta personalizada fora delas fica de fora de
        /// propósito.
        /// </summary>
        public static IReadOnlyList<string> PastasPadrao()
        {
            // The system folder is read first, so its spelling of a family wins over a per-user
            // copy.
            var pastas = new List<string>();

            // SystemRoot is the fallback when WINDIR is unset. With neither set, only the per-user
            // folder is read.
            var windir = Environment.GetEnvironmentVariable("WINDIR")
                         ?? Environment.GetEnvironmentVariable("SystemRoot");
            if (!string.IsNullOrEmpty(windir))
            {
                pastas.Add(Path.Combine(windir, "Fonts"));
            }

            var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (!string.IsNullOrEmpty(localAppData))
            {
                pastas.Add(Path.Combine(localAppData, "Microsoft", "Windows", "Fonts"));
            }

            return pastas;
        }

        /// <summary>
        /// Lê os arquivos de fonte das pastas e devolve os nomes de família, sem duplicata.
        /// </summary>
        public static IReadOnlyList<string> Ler(IEnumerable<string> pastas)
        {
            // Keyed by Chave, so "Open Sans" and "OpenSans" collapse into one entry. The ordinal
            // key order is replaced by the culture sort at the end.
            var peloNome = new SortedDictionary<string, string>(StringComparer.Ordinal);

            foreach (var pasta in pastas)
            {
                IEnumerable<string> arquivos;
                try
                {
                    // ToList enumera a pasta aqui dentro do try, para que erros de leitura caiam no catch.
                    arquivos = Directory
                        .EnumerateFiles(pasta)
                        .Where(a => Extensoes.Contains(Path.GetExtension(a), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A missing or unreadable folder is skipped, and the other folders are still
                    // read.
                    continue;
                }

                // Files are visited in case-insensitive name order, so the spelling that is kept
                // does not depend on directory enumeration order.
                foreach (var caminho in arquivos)
                {
                    foreach (var familia in FamiliasDoArquivo(caminho))
                    {
                        // Chave normalizada: a primeira grafia encontrada de cada família é a que fica.
                        peloNome.TryAdd(Chave(familia), familia);
                    }
                }
            }

            // The final list is sorted by current culture, ignoring case, for display.
            return peloNome.Values.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Chave de comparação: só letras e dígitos, dobradas para minúsculas.
        /// </summary>
        public static string Chave(string nome) => new string([.. nome.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

        /// <summary>
        /// Nomes de família (IDs 1 e 16) de uma tabela 'name': os registros em inglês quando houver;
        /// senão, os dos outros idiomas.
        /// </summary>
        private static IEnumerable<string> FamiliasDaTabela(byte[] dados)
        {
            // Table header: the record count is at byte 2 and the start of string storage at byte
            // 4, both big-endian.
            var quantidade = BinaryPrimitives.ReadUInt16BigEndian(dados.AsSpan(2, 2));
            var inicioDosTextos = BinaryPrimitives.ReadUInt16BigEndian(dados.AsSpan(4, 2));

            var familias = new List<string>();
            var outros = new List<string>();

            for (var i = 0; i < quantidade; i++)
            {
                // Records follow the 6-byte header, 12 bytes each: record 0 at bytes 6–17, record
                // 2 at bytes 30–41.
                var registro = dados.AsSpan(HeaderLength + i * RecordLength, RecordLength);
                var plataforma = BinaryPrimitives.ReadUInt16BigEndian(registro[..2]);
                var codificacao = BinaryPrimitives.ReadUInt16BigEndian(registro[2..4]);
                var idioma = BinaryPrimitives.ReadUInt16BigEndian(registro[4..6]);
                var nomeId = BinaryPrimitives.ReadUInt16BigEndian(registro[6..8]);
                var tamanho = BinaryPrimitives.ReadUInt16BigEndian(registro[8..10]);
                var offset = BinaryPrimitives.ReadUInt16BigEndian(registro[10..12]);

                if (nomeId != IdFamilia && nomeId != IdFamiliaTipografica)
                {
                    continue;
                }
                // String offsets are relative to the storage start. A string running past the
                // table is skipped, not truncated.
                if (inicioDosTextos + offset + tamanho > dados.Length)
                {
                    continue;
                }

                var bytes = dados.AsSpan(inicioDosTextos + offset, tamanho);
                string valor;
                // Windows and Unicode platform strings are UTF-16 big-endian. Mac Roman strings
                // are decoded as Latin1. Every other encoding is ignored.
                if (plataforma is PlataformaWindows or PlataformaUnicode)
                {
                    valor = Encoding.BigEndianUnicode.GetString(bytes);
                }
                else if (plataforma == PlataformaMac && codificacao == CodificacaoMacRoman)
                {
                    valor = Encoding.Latin1.GetString(bytes);
                }
                else
                {
                    continue;
                }

                valor = valor.Trim();
                if (valor.Length == 0)
                {
                    continue;
                }

                // os outros idiomas só valem se não houver registro em inglês na tabela
                var ingles = plataforma == PlataformaWindows ? idioma == IdiomaIngles : idioma == IdiomaInglesMac;
                (ingles ? familias : outros).Add(valor);
            }

            // Windows records count as English only with 1033; Unicode and Mac records count with
            // language 0. Duplicates such as matching ID 1 and 16 names are left for Ler's keyed
            // dictionary to remove.
            return familias.Count > 0 ? familias : outros;
        }

        /// <summary>
        /// Famílias de um arquivo de fonte; numa coleção (.ttc/.otc), de cada fonte dela. Arquivo
        /// ilegível ou fora do formato não tem família.
        /// </summary>
        private static IEnumerable<string> FamiliasDoArquivo(string caminho)
        {
            try
            {
                using var arquivo = File.OpenRead(caminho);
                var cabecalho = new TabelaNoHeap { tabela = LerBytes(arquivo, 0, 12) };

                // Coleção: "ttcf", versão, quantidade de fontes e um offset por fonte.
                var inicios = new List<long> { 0 };
                if (cabecalho.LerUInt32(0) == TagColecao)
                {
                    var quantidade = (int)cabecalho.LerUInt32(2);
                    var offsets = new TabelaNoHeap { tabela = LerBytes(arquivo, 12, checked(quantidade * 4)) };
                    inicios = Enumerable.Range(0, quantidade).Select(i => (long)offsets.LerUInt32(i)).ToList();
                }

                var familias = new List<string>();
                foreach (var inicio in inicios)
                {
                    // Tabela de offsets: numTables em +4 e, a partir de +12, registros de 16 bytes
                    // (tag, checksum, offset, tamanho).
                    var numTabelas = BinaryPrimitives.ReadUInt16BigEndian(LerBytes(arquivo, inicio + 4, 2));
                    var registros = new TabelaNoHeap { tabela = LerBytes(arquivo, inicio + 12, numTabelas * 16) };
                    for (var t = 0; t < numTabelas; t++)
                    {
                        if (registros.LerUInt32(t * 4) != TagName)
                        {
                            continue;
                        }

                        familias.AddRange(FamiliasDaTabela(
                            LerBytes(arquivo, registros.LerUInt32(t * 4 + 2), checked((int)registros.LerUInt32(t * 4 + 3)))));
                        break;
                    }
                }

                return familias;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
            {
                return [];
            }
        }

        private static byte[] LerBytes(FileStream arquivo, long posicao, int quantidade)
        {
            // The range is checked against the file length before seeking, so a bad offset throws
            // ArgumentException instead of reading past the end.
            if (quantidade < 0 || posicao < 0 || posicao + quantidade > arquivo.Length)
            {
                throw new ArgumentException("leitura fora do arquivo");
            }

            arquivo.Seek(posicao, SeekOrigin.Begin);
            var dados = new byte[quantidade];
            // ReadExactly throws if the stream ends early instead of returning fewer bytes.
            arquivo.ReadExactly(dados);
            return dados;
        }

        /// <summary>
        /// Lazy's default mode runs the scan only once, even under concurrent calls. An exception
        /// thrown here is cached and rethrown on every Listar.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<string>> Cache = new(() =>
        {
            // Mostra só as famílias que o SkiaSharp também conhece, comparadas pela mesma Chave.
            var doPreview = SKFontManager.Default.GetFontFamilies().Select(Chave).ToHashSet();
            // A family with no SkiaSharp match under the same Chave is dropped from the list.
            return Ler(PastasPadrao()).Where(f => doPreview.Contains(Chave(f))).ToList();
        });

        private const ushort PlataformaMac = 1;
        private const ushort PlataformaWindows = 3;
        private const ushort PlataformaUnicode = 0;
        private const ushort CodificacaoMacRoman = 0;
        private const ushort IdiomaInglesMac = 0;
        private const ushort IdiomaIngles = 1033;
        private const ushort IdFamilia = 1;
        private const ushort IdFamiliaTipografica = 16;
        private const uint TagColecao = 0x74746366; // "ttcf"
        private const uint TagName = 0x6E616D65; // "name"
        private static readonly string[] Extensoes = [".ttf", ".otf", ".ttc", ".otc"];
        // Cabeçalho da tabela 'name' e tamanho de cada registro de nome.
        private const int HeaderLength = 6;
        private const int RecordLength = 12;

        private sealed class TabelaNoHeap
        {
            public byte[]? tabela;

            internal uint LerUInt32(int i) => BinaryPrimitives.ReadUInt32BigEndian(tabela.AsSpan(i*4, 4));
        }
    }
}
