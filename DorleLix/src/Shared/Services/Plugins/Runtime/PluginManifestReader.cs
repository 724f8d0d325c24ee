using System.Text.Json;
using System.Text.Json.Serialization;
using IconPacks.Avalonia.Lucide;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

// ---------------------------------------------------------------------------
// Lê e valida o plugin.json escrito à mão pelo desenvolvedor.
//
// É a ÚNICA fonte da forma do diálogo e da validação das permissões do
// plugin.
//
// Valida por completo - uma opção repetida ou um "padrao" fora das opções
// são recusados aqui, não na edição. Uma opção repetida perderia uma
// escolha em silêncio no diálogo.
// ---------------------------------------------------------------------------
public static class PluginManifestReader
{
    /// <summary>
    /// Inclusive bounds for tempoLimiteSegundos, in seconds.
    /// </summary>
    private const int TempoLimiteMinimo = 1;
    private const int TempoLimiteMaximo = 300;

    /// <summary>
    /// Lowercase runs joined by single dots or hyphens. "due.caixa" passes; "Due", ".a", "a-" and
    /// "a..b" fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IdPlugin =
        new(@"^[a-z0-9]+([.\-][a-z0-9]+)*$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Identifier-like: "_x1" passes, while "1x" and "a-b" fail.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IdParametro =
        new(@"^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex CorHex =
        new(@"^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static PluginManifest Parse(string json)
    {
        // Blank input is refused before parsing, which gives a clearer message than the parser's
        // own.
        if (string.IsNullOrWhiteSpace(json))
            throw new PluginManifestException("O plugin.json está vazio.");

        JsonDocument doc;
        try
        {
            // Only comments and trailing commas are relaxed. Every other JSON rule still applies.
            doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,   // // e /* */ são aceitos
                AllowTrailingCommas = true,                    // plugin.json é escrito à mão
            });
        }
        catch (JsonException ex)
        {
            // The parser message, with its line and byte position, is kept in the text, and the
            // JsonException is kept as the inner exception.
            throw new PluginManifestException("O plugin.json não é um JSON válido: " + ex.Message, ex);
        }

        // The document owns the pooled memory behind every JsonElement read below, so each value
        // is copied out as a string, number or bool before disposal; no JsonElement may escape
        // this block.
        using (doc)
        {
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                throw new PluginManifestException("O plugin.json precisa ser um objeto JSON.");

            var id = TextoObrigatorio(raiz, "id");
            if (!IdPlugin.IsMatch(id))
                throw new PluginManifestException(
                    $"O id '{id}' é inválido: use minúsculas, dígitos, ponto ou hífen (ex.: \"due.caixa\").");

            var (apiMajor, apiMinor) = LerApiVersion(raiz);
            var parametros = LerParametros(raiz);
            // Conditions are checked only after every parameter is read, because a condition may
            // cite a parameter declared further down the list.
            ValidarCondicoes(parametros);

            return new PluginManifest
            {
                Id = id,
                ApiMajor = apiMajor,
                ApiMinor = apiMinor,
                Nome = TextoObrigatorio(raiz, "nome"),
                Descricao = TextoObrigatorio(raiz, "descricao"),
                Versao = TextoObrigatorio(raiz, "versao"),
                Autor = TextoOpcional(raiz, "autor") ?? string.Empty,
                Icone = LerIcone(raiz),
                CorDestaque = LerCor(raiz, "corDestaque") ?? "#4B5563",
                Entrada = LerEntrada(raiz),
                Painel = LerPainel(raiz),
                Permissoes = LerPermissoes(raiz),
                TempoLimiteSegundos = LerTempoLimite(raiz),
                Parametros = parametros,
                Estilo = LerEstilo(raiz),
                GerarAoDigitar = BoolDaRaiz(raiz, "gerarAoDigitar") ?? false,
                RestritoAContaDue = BoolDaRaiz(raiz, "restritoAContaDue") ?? false,
            };
        }
    }

    // "padrao" ou "linhas". Ausente é "padrao"; qualquer outro valor é recusado - um plugin.json
    // que pede um estilo que o app não conhece mostraria um visual que ninguém prometeu.
    private static string LerEstilo(JsonElement raiz)
    {
        var s = TextoOpcional(raiz, "estilo");
        if (s is null) return "padrao";
        // The test is exact and case-sensitive, so "Linhas" is refused.
        if (s is not ("padrao" or "linhas"))
            throw new PluginManifestException($"O estilo '{s}' não existe. Use \"{"padrao"}\" ou \"{"linhas"}\".");
        return s;
    }

    // Booleano na raiz do manifesto. Ausente é nulo (o chamador escolhe o
    // padrão); presente precisa ser booleano de verdade.
    private static bool? BoolDaRaiz(JsonElement raiz, string campo)
    {
        // An explicit null counts as absent, so the caller's default applies.
        if (!raiz.TryGetProperty(campo, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new PluginManifestException($"\"{campo}\" precisa ser true ou false.");
        return v.GetBoolean();
    }

    /// <summary>"1.0" -> (1, 0). Obrigatório: sem ele não dá para saber qual
    /// contrato do TelraVik o código assume.</summary>
    private static (int Major, int Minor) LerApiVersion(JsonElement raiz)
    {
        var texto = TextoObrigatorio(raiz, "apiVersion");
        var partes = texto.Split('.');

        // "1.0.0" splits into three parts and "1" into one, so both are refused.
        // NumberStyles.Integer accepts a leading sign, which is why negative parts are checked
        // apart.
        if (partes.Length != 2
            || !int.TryParse(partes[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(partes[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var minor)
            || major < 0 || minor < 0)
        {
            throw new PluginManifestException(
                $"apiVersion '{texto}' é inválida: use \"MAIOR.MENOR\" (ex.: \"1.0\").");
        }

        // Only contract 1.0 is accepted. "1.1" and "2.0" get the update message, and so does
        // "0.9", since its major is not 1.
        if (major != 1 || minor > 0)
        {
            throw new PluginManifestException(
                $"Este plugin pede a versão {texto} do contrato de plugins, e este TelraVik " +
                "implementa a 1.0. " +
                "Atualize o TelraVik para usá-lo.");
        }

        return (major, minor);
    }

    private static PackIconLucideKind LerIcone(JsonElement raiz)
    {
        var nome = TextoOpcional(raiz, "icone");
        // A missing or blank "icone" gives the Puzzle icon.
        if (string.IsNullOrWhiteSpace(nome))
            return PackIconLucideKind.Puzzle;

        // Matching ignores case, so "box" and "Box" give the same icon.
        if (!Enum.TryParse<PackIconLucideKind>(nome, ignoreCase: true, out var icone))
            throw new PluginManifestException(
                $"O ícone '{nome}' não existe no conjunto Lucide. " +
                "Veja os nomes em lucide.dev/icons (ex.: \"Box\", \"KeyRound\").");
        return icone;
    }

    private static string? LerCor(JsonElement raiz, string campo)
    {
        var cor = TextoOpcional(raiz, campo);
        if (string.IsNullOrWhiteSpace(cor))
            return null;
        // Only 6 or 8 hex digits after "#" are accepted, so "#FFF" is refused. The text is
        // returned in the case it was written.
        if (!CorHex.IsMatch(cor))
            throw new PluginManifestException($"{campo} '{cor}' é inválida: use #RRGGBB ou #AARRGGBB.");
        return cor;
    }

    private static string LerEntrada(JsonElement raiz)
    {
        // A missing, null or blank "entrada" falls back to "main.py", because TextoOpcional
        // returns null for whitespace.
        var entrada = TextoOpcional(raiz, "entrada") ?? "main.py";
        var norm = entrada.Replace('\\', '/').Trim();

        if (!norm.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
            throw new PluginManifestException($"entrada '{entrada}' precisa ser um arquivo .py.");
        // Backslashes are turned into slashes first, so "..\x.py" is caught by the ".." segment
        // test. The colon test refuses drive-letter paths such as "C:x.py". The test is per
        // segment, so "a..b.py" passes.
        if (norm.StartsWith('/') || norm.Contains(':') || norm.Split('/').Any(p => p == ".."))
            throw new PluginManifestException(
                $"entrada '{entrada}' precisa ser um caminho relativo dentro da pasta do plugin.");
        return norm;
    }

    // Arquivo HTML do painel de informações. Mesma disciplina da entrada: caminho relativo
    // dentro da pasta, sem trampolim para fora (".."), e só HTML.
    private static string? LerPainel(JsonElement raiz)
    {
        var painel = TextoOpcional(raiz, "painel");
        if (painel is null) return null;

        var norm = painel.Replace('\\', '/').Trim();
        if (!norm.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            && !norm.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
            throw new PluginManifestException($"painel '{painel}' precisa ser um arquivo .html.");
        // Same path rules as LerEntrada, applied after the same backslash normalisation.
        if (norm.StartsWith('/') || norm.Contains(':') || norm.Split('/').Any(p => p == ".."))
            throw new PluginManifestException(
                $"painel '{painel}' precisa ser um caminho relativo dentro da pasta do plugin.");
        return norm;
    }

    // "permissoes" é opcional (plugin antigo pode não ter):
    // ausente é a lista vazia, que é a posição segura - não usa nada sensível.
    private static IReadOnlyList<string> LerPermissoes(JsonElement raiz)
    {
        if (!raiz.TryGetProperty("permissoes", out var el))
            return Array.Empty<string>();
        if (el.ValueKind != JsonValueKind.Array)
            throw new PluginManifestException("permissoes precisa ser uma lista de textos.");

        var lista = new List<string>();
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                throw new PluginManifestException("Cada item de permissoes precisa ser um texto.");
            var p = item.GetString()!;
            // An unknown permission fails the whole manifest instead of being skipped.
            if (!PluginPermissoes.EhConhecida(p))
                throw new PluginManifestException(
                    $"A permissão '{p}' não existe. Conhecidas: " +
                    "areaTrabalho, material, documento, segredos, rede:<host>.");
            // A repeated permission is dropped without error, comparing ordinally and keeping
            // first-seen order. A repeated parameter id, by contrast, is an error.
            if (!lista.Contains(p, StringComparer.Ordinal))
                lista.Add(p);
        }
        return lista;
    }

    // "tempoLimiteSegundos" é opcional: ausente é 30s - mesma disciplina de
    // "permissoes": plugin antigo, sem o campo, segue rodando.
    private static int LerTempoLimite(JsonElement raiz)
    {
        // An explicit null counts as absent and gives the 30-second default.
        if (!raiz.TryGetProperty("tempoLimiteSegundos", out var el) || el.ValueKind == JsonValueKind.Null)
            return 30;
        // TryGetInt32 fails for a fraction such as 1.5 and for values outside the int range, and
        // both get this message.
        if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out var t))
            throw new PluginManifestException("tempoLimiteSegundos precisa ser um número inteiro de segundos.");
        const int min = TempoLimiteMinimo, max = TempoLimiteMaximo;
        // Both bounds are inclusive: 1 and 300 are accepted, 0 and 301 are not.
        if (t < min || t > max)
            throw new PluginManifestException($"tempoLimiteSegundos precisa estar entre {min} e {max}.");
        return t;
    }

    // "parametros" é opcional (plugin sem parâmetro continua válido): ausente
    // é a lista vazia, e o plugin é solto do jeito de sempre.
    private static IReadOnlyList<PluginParameter> LerParametros(JsonElement raiz)
    {
        if (!raiz.TryGetProperty("parametros", out var el))
            return Array.Empty<PluginParameter>();
        if (el.ValueKind != JsonValueKind.Array)
            throw new PluginManifestException("parametros precisa ser uma lista.");

        var lista = new List<PluginParameter>();
        // Ids are compared ordinally, so "largura" and "Largura" are two distinct parameters.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new PluginManifestException("Cada parâmetro precisa ser um objeto JSON.");

            var parametro = LerParametro(item);
            // A repeated id is refused rather than overwritten, so no setting silently loses its
            // definition.
            if (!ids.Add(parametro.Id))
                throw new PluginManifestException(
                    $"O parâmetro '{parametro.Id}' aparece mais de uma vez - os ids precisam ser únicos.");
            lista.Add(parametro);
        }
        return lista;
    }

    private static PluginParameter LerParametro(JsonElement el)
    {
        var id = TextoObrigatorio(el, "id");
        if (!IdParametro.IsMatch(id))
            throw new PluginManifestException(
                $"O id de parâmetro '{id}' é inválido: comece com letra ou '_' e use só letras, dígitos e '_'.");

        var tipoTexto = TextoObrigatorio(el, "tipo");
        if (!Enum.TryParse<PluginParameterKind>(tipoTexto, true, out var tipo))
            throw new PluginManifestException(
                $"O tipo '{tipoTexto}' do parâmetro '{id}' não existe. " +
                "Use: numero, inteiro, booleano, texto, lista, cor, arquivo, grupo.");

        var rotulo = TextoObrigatorio(el, "rotulo");
        var ajuda = TextoOpcional(el, "ajuda");
        var visivelSe = LerVisivelSe(el, id);

        // Grupo é presença pura - um cabeçalho recolhível do painel, sem
        // valor, unidade nem opção. Os campos de valor dos outros tipos não
        // se aplicam a ele.
        if (tipo == PluginParameterKind.Grupo)
        {
            // A Grupo returns before any value field is read, so "min", "opcoes", "padrao" and the
            // like are ignored on it, even when malformed.
            return new PluginParameter
            {
                Id = id,
                Tipo = tipo,
                Rotulo = rotulo,
                Ajuda = ajuda,
                VisivelSe = visivelSe,
                Avancado = BoolOpcional(el, "avancado", id) ?? false,
                RecolhidoPadrao = BoolOpcional(el, "recolhidoPadrao", id) ?? false,
            };
        }

        // "opcoesDe" is read first, and static "opcoes" only when it is absent. Non-list types
        // never read either key, so they get an empty option list.
        var opcoesDe = tipo == PluginParameterKind.Lista ? LerOpcoesDe(el, id) : null;
        var opcoes = tipo == PluginParameterKind.Lista && opcoesDe is null
            ? LerOpcoes(el, id)
            : Array.Empty<PluginChoice>();
        var extensoes = tipo == PluginParameterKind.Arquivo ? LerExtensoes(el, id) : Array.Empty<string>();

        var numerico = tipo is PluginParameterKind.Inteiro or PluginParameterKind.Numero;
        double? min = null, max = null, passo = null;
        int? casas = null;
        if (numerico)
        {
            min = NumeroOpcional(el, "min", id);
            max = NumeroOpcional(el, "max", id);
            // With no "passo" the step is 1. With no "casas", Inteiro uses 0 decimals and Numero
            // uses 2.
            passo = NumeroOpcional(el, "passo", id) ?? 1;
            casas = InteiroOpcional(el, "casas", id) ?? (tipo == PluginParameterKind.Inteiro ? 0 : 2);
            // min equal to max is allowed and pins the value to that one number.
            if (min is not null && max is not null && min > max)
                throw new PluginManifestException(
                    $"No parâmetro '{id}', min ({min}) é maior que max ({max}).");
            if (casas is < 0 or > 6)
                throw new PluginManifestException($"No parâmetro '{id}', casas precisa estar entre 0 e 6.");
        }

        return new PluginParameter
        {
            Id = id,
            Tipo = tipo,
            Rotulo = rotulo,
            Ajuda = ajuda,
            Unidade = TextoOpcional(el, "unidade"),
            Min = min,
            Max = max,
            Passo = passo,
            Casas = casas,
            Opcoes = opcoes,
            OpcoesDe = opcoesDe,
            Extensoes = extensoes,
            MultiLinha = BoolOpcional(el, "multiLinha", id) ?? false,
            Icones = tipo == PluginParameterKind.Texto && (BoolOpcional(el, "icones", id) ?? false),
            IconesSe = tipo == PluginParameterKind.Texto ? LerCondicao(el, "iconesSe", id) : null,
            ConverterImagem = LerConverterImagem(el, id, tipo),
            Padrao = LerPadrao(el, id, tipo, min, max, opcoes, opcoesDinamicas: opcoesDe is not null),
            VisivelSe = visivelSe,
        };
    }

    // "converterImagem": true só faz sentido em "arquivo".
    private static bool LerConverterImagem(JsonElement el, string id, PluginParameterKind tipo)
    {
        var v = BoolOpcional(el, "converterImagem", id);
        // Only true is refused outside "arquivo"; an explicit false is accepted on any type.
        if (v is true && tipo != PluginParameterKind.Arquivo)
            throw new PluginManifestException(
                $"No parâmetro '{id}', \"converterImagem\" só vale para campos do tipo arquivo.");
        return v ?? false;
    }

    /// <summary>"visivelSe" - a regra que esconde o parâmetro. Ausente é
    /// possivel (sempre aparece), como a lista vazia em "opcoes". A sintaxe
    /// é lida e daí por diante é só guardada: a interpretação fica em uma
    /// única casa, <see cref="PluginCondition"/>.</summary>
    private static PluginCondition? LerVisivelSe(JsonElement el, string idParametro)
        => LerCondicao(el, "visivelSe", idParametro);

    // Lê uma condição de uma chave ("visivelSe" ou "iconesSe"). Ausente é possivel.
    private static PluginCondition? LerCondicao(JsonElement el, string chave, string idParametro)
    {
        var texto = TextoOpcional(el, chave);
        if (string.IsNullOrWhiteSpace(texto)) return null;

        try
        {
            var regra = PluginCondition.Parse(texto);
            // A condition naming its own parameter is refused. Its outcome would depend on the
            // very value it shows or hides.
            if (regra.IdsReferenciados.Contains(idParametro, StringComparer.Ordinal))
                throw new PluginManifestException(
                    $"A condição {chave} do parâmetro '{idParametro}' se refere a ele mesmo.");
            return regra;
        }
        catch (PluginManifestException ex)
        {
            // Only PluginManifestException is caught here, including the self-reference error
            // thrown just above. Each one is rethrown with the parameter id prefixed and the
            // original kept as inner exception.
            throw new PluginManifestException(
                $"No parâmetro '{idParametro}': {ex.Message}", ex);
        }
    }

    /// <summary>"opcoesDe" - o nome da origem de opções (ver
    /// <see cref="PluginOpcoesOrigem"/>). Ausente é possivel (null) - a lista
    /// usa "opcoes" estático. Se "opcoes" e "opcoesDe" vierem juntos, é erro:
    /// as duas dizem de onde as opções saem.</summary>
    private static string? LerOpcoesDe(JsonElement el, string id)
    {
        if (!el.TryGetProperty("opcoesDe", out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        if (v.ValueKind != JsonValueKind.String)
            throw new PluginManifestException("O \"opcoesDe\" do parâmetro '" + id + "' precisa ser um texto.");

        // The origin name is trimmed before lookup, but the lookup itself is case-sensitive.
        var origem = v.GetString()!.Trim();
        if (!PluginOpcoesOrigem.EhConhecida(origem))
            throw new PluginManifestException(
                $"O \"opcoesDe\" '{origem}' do parâmetro '{id}' não existe. " +
                $"Origens conhecidas: {string.Join(", ", PluginOpcoesOrigem.Conhecidas)}.");

        // TryGetProperty also finds "opcoes": null, so even a null "opcoes" next to "opcoesDe" is
        // refused.
        if (el.TryGetProperty("opcoes", out _))
            throw new PluginManifestException(
                "O parâmetro '" + id + "' declara \"opcoes\" e \"opcoesDe\" ao mesmo tempo: escolha um.");
        return origem;
    }

    private static IReadOnlyList<PluginChoice> LerOpcoes(JsonElement el, string id)
    {
        // A missing "opcoes" and a non-array "opcoes" both give this same error.
        if (!el.TryGetProperty("opcoes", out var v) || v.ValueKind != JsonValueKind.Array)
            throw new PluginManifestException("O parâmetro '" + id + "' é do tipo lista e precisa de \"opcoes\".");

        var lista = new List<PluginChoice>();
        var valores = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in v.EnumerateArray())
        {
            PluginChoice escolha;
            if (item.ValueKind == JsonValueKind.String)
            {
                var s = item.GetString()!;
                // A bare string is used as both value and label unchanged. In the object form,
                // "valor" goes through TextoObrigatorio and is trimmed.
                escolha = new PluginChoice { Valor = s, Rotulo = s };
            }
            else if (item.ValueKind == JsonValueKind.Object)
            {
                var valor = TextoObrigatorio(item, "valor");
                escolha = new PluginChoice { Valor = valor, Rotulo = TextoOpcional(item, "rotulo") ?? valor };
            }
            else
            {
                throw new PluginManifestException(
                    "No parâmetro '" + id + "', cada opção precisa ser um texto ou um objeto com \"valor\".");
            }

            // Uniqueness is by value, compared ordinally. "A" and "a" are two different options,
            // and two options may share a label.
            if (!valores.Add(escolha.Valor))
                throw new PluginManifestException($"No parâmetro '{id}', a opção '{escolha.Valor}' está repetida.");
            lista.Add(escolha);
        }

        if (lista.Count == 0)
            throw new PluginManifestException("O parâmetro '" + id + "' precisa de pelo menos uma opção.");
        return lista;
    }

    private static IReadOnlyList<string> LerExtensoes(JsonElement el, string id)
    {
        // A missing or non-array "extensoes" gives an empty list without error.
        if (!el.TryGetProperty("extensoes", out var v) || v.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();

        var lista = new List<string>();
        foreach (var item in v.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                throw new PluginManifestException("No parâmetro '" + id + "', cada extensão precisa ser um texto.");
            // aceita "png" e ".png"; normaliza sem o ponto
            var ext = item.GetString()!.TrimStart('.').Trim();
            // Empty entries are skipped. Duplicates are compared without case, and the first
            // spelling is kept.
            if (ext.Length > 0 && !lista.Contains(ext, StringComparer.OrdinalIgnoreCase))
                lista.Add(ext);
        }
        return lista;
    }

    /// <summary>"padrao" com defaults seguros do tipo e normalização dentro da
    /// faixa declarada.
    /// </summary>
    private static object? LerPadrao(
        JsonElement el, string id, PluginParameterKind tipo,
        double? min, double? max, IReadOnlyList<PluginChoice> opcoes, bool opcoesDinamicas)
    {
        // An explicit null padrao is treated exactly like an absent one.
        var temPadrao = el.TryGetProperty("padrao", out var v) && v.ValueKind != JsonValueKind.Null;

        switch (tipo)
        {
            case PluginParameterKind.Numero:
            case PluginParameterKind.Inteiro:
            {
                // With no padrao the default is min, or 0 when there is no min, returned as a
                // double for both numeric types.
                if (!temPadrao) return min ?? 0;
                if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var n))
                    throw new PluginManifestException(
                        "O padrao do parâmetro '" + id + "' precisa ser um número.");
                // Rounding happens before clamping and goes away from zero. 2.5 becomes 3 and -2.5
                // becomes -3. With min 0 and max 10, a padrao of 12.4 becomes 12 and is then
                // clamped to 10.
                if (tipo == PluginParameterKind.Inteiro)
                    n = Math.Round(n, MidpointRounding.AwayFromZero);
                if (min is not null && n < min) n = min.Value;
                if (max is not null && n > max) n = max.Value;
                return n;
            }
            case PluginParameterKind.Booleano:
            {
                if (!temPadrao) return false;
                if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new PluginManifestException(
                        "O padrao do parâmetro '" + id + "' precisa ser true ou false.");
                return v.GetBoolean();
            }
            // A static list always has at least one option, since LerOpcoes refuses an empty one.
            // That keeps opcoes[0] below in range.
            case PluginParameterKind.Lista:
            {
                // opções vindas de uma origem dinâmica (opcoesDe) não são
                // conhecidas aqui: só se confere que o padrão é um texto.
                if (opcoesDinamicas)
                    return temPadrao
                        ? (v.ValueKind == JsonValueKind.String
                            ? v.GetString()
                            : throw new PluginManifestException(
                                "O padrao do parâmetro '" + id + "' precisa ser um texto."))
                        : (object?)null;

                // com opções: o padrão é a opção apontada, ou a primeira.
                if (!temPadrao) return opcoes[0].Valor;
                if (v.ValueKind != JsonValueKind.String)
                    throw new PluginManifestException(
                        "O padrao do parâmetro '" + id + "' precisa ser um texto.");
                var s = v.GetString()!;
                if (!opcoes.Any(o => string.Equals(o.Valor, s, StringComparison.Ordinal)))
                    throw new PluginManifestException(
                        $"O padrao '{s}' do parâmetro '{id}' não está entre as opções declaradas.");
                return s;
            }
            case PluginParameterKind.Cor:
            {
                if (!temPadrao) return "#000000";
                if (v.ValueKind != JsonValueKind.String)
                    throw new PluginManifestException(
                        "O padrao do parâmetro '" + id + "' precisa ser um texto.");
                var cor = v.GetString()!;
                if (!CorHex.IsMatch(cor))
                    throw new PluginManifestException(
                        $"O padrao '{cor}' do parâmetro '{id}' precisa ser #RRGGBB.");
                return cor;
            }
            // Any "padrao" written for a file parameter is ignored, not validated.
            case PluginParameterKind.Arquivo:
                // nunca há padrão - o arquivo é da máquina de quem abriu,
                // um plugin.json não pode apontar para isso.
                return null;
            // Grupo never arrives here, because LerParametro returns before calling LerPadrao for
            // it.
            default: // texto
                if (!temPadrao) return string.Empty;
                if (v.ValueKind != JsonValueKind.String)
                    throw new PluginManifestException(
                        "O padrao do parâmetro '" + id + "' precisa ser um texto.");
                return v.GetString();
        }
    }

    /// <summary>"visivelSe" não pode se referir a um parâmetro que não existe,
    /// nem comparar o valor de uma caixa com um valor que ela não tem - uma regra assim esconderia o efeito
    /// para sempre, em silêncio. Falha alta na leitura do plugin.json.</summary>
    /// <remarks>Mesma exigência para <c>iconesSe</c>.</remarks>
    private static void ValidarCondicoes(IReadOnlyList<PluginParameter> parametros)
    {
        // ToDictionary throws on a repeated key. That cannot happen here because LerParametros
        // already refuses repeated ids.
        var porId = parametros.ToDictionary(p => p.Id, StringComparer.Ordinal);

        foreach (var param in parametros)
        {
            ValidarCondicao(param, "visivelSe", param.VisivelSe, porId);
            ValidarCondicao(param, "iconesSe", param.IconesSe, porId);
        }
    }

    private static void ValidarCondicao(
        PluginParameter parametro, string chave, PluginCondition? condicao,
        Dictionary<string, PluginParameter> porId)
    {
        if (condicao is null) return;

        foreach (var idReferenciado in condicao.IdsReferenciados)
        {
            if (!porId.ContainsKey(idReferenciado))
                throw new PluginManifestException(
                    $"A condição {chave} do parâmetro '{parametro.Id}' cita '{idReferenciado}', que não existe.");
        }

        // Uma comparação com um valor que não está entre as opções de uma
        // lista estática nunca seria verdadeira: é recusada.
        foreach (var (id, _, atual) in condicao.Comparacoes)
        {
            // Sem opções (cores, arquivo...) não há o que conferir.
            if (porId[id] is not { Tipo: PluginParameterKind.Lista, OpcoesDe: null } referenciado) continue;
            // Only a string target is checked against the declared option values. The comparison
            // is ordinal, so "Sim" does not match an option "sim".
            if (atual is string alvo && !referenciado.Opcoes.Any(o => string.Equals(o.Valor, alvo, StringComparison.Ordinal)))
                throw new PluginManifestException(
                    $"A condição {chave} do parâmetro '{parametro.Id}' compara '{id}' com " +
                    $"'{alvo}', que não está entre as opções de '{id}'.");
        }
    }

    private static string TextoObrigatorio(JsonElement el, string campo)
    {
        if (!el.TryGetProperty(campo, out var v) || v.ValueKind != JsonValueKind.String)
            throw new PluginManifestException($"O campo obrigatório \"{campo}\" está faltando ou não é um texto.");
        var s = v.GetString();
        if (string.IsNullOrWhiteSpace(s))
            throw new PluginManifestException($"O campo \"{campo}\" não pode ser vazio.");
        // Surrounding whitespace is removed, so "  x " is stored as "x". A whitespace-only value
        // is refused as empty, not as missing.
        return s.Trim();
    }

    private static string? TextoOpcional(JsonElement el, string campo)
    {
        if (!el.TryGetProperty(campo, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        if (v.ValueKind != JsonValueKind.String)
            throw new PluginManifestException($"O campo \"{campo}\" precisa ser um texto.");
        var s = v.GetString();
        // A whitespace-only optional text is treated like an absent one, so its default applies.
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    private static double? NumeroOpcional(JsonElement el, string campo, string id)
    {
        if (!el.TryGetProperty(campo, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var n))
            throw new PluginManifestException($"No parâmetro '{id}', \"{campo}\" precisa ser um número.");
        return n;
    }

    private static int? InteiroOpcional(JsonElement el, string campo, string id)
    {
        if (!el.TryGetProperty(campo, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n))
            throw new PluginManifestException($"No parâmetro '{id}', \"{campo}\" precisa ser um número inteiro.");
        return n;
    }

    private static bool? BoolOpcional(JsonElement el, string campo, string id)
    {
        if (!el.TryGetProperty(campo, out var v) || v.ValueKind == JsonValueKind.Null)
            return null;
        if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new PluginManifestException($"No parâmetro '{id}', \"{campo}\" precisa ser true ou false.");
        return v.GetBoolean();
    }
}

// ---------------------------------------------------------------------------
// Origens de opções dinâmicas (opcoesDe). O manifesto diz de onde uma caixa
// de lista tira as opções; o valor concreto (as fontes instaladas) é resolvido
// aqui. O nome ("fontes") é o que o plugin.json escreve.
// ---------------------------------------------------------------------------
public static class PluginOpcoesOrigem
{
    public const string Fontes = "fontes";

    /// <summary>
    /// Array Contains uses default string equality, which is ordinal, so "Fontes" is not the same
    /// as "fontes".
    /// </summary>
    public static bool EhConhecida(string origem) => Conhecidas.Contains(origem);

    /// <summary>As opções atuais de uma origem.
    /// Origem desconhecida vira lista vazia, sem erro: pior caso, o campo
    /// aparece em branco em vez de derrubar o diálogo inteiro.</summary>
    public static IReadOnlyList<PluginChoice> Resolver(string origem)
    {
        // Fonts are listed again on every call, so a font installed while the app runs appears the
        // next time the options are resolved.
        return origem == Fontes
            ? InstalledFontFamilies.Listar()
                .Select(nome => new PluginChoice { Valor = nome, Rotulo = nome })
                .ToList()
            : new List<PluginChoice>();
    }

    /// <summary>Origens que o app sabe resolver.</summary>
    public static IReadOnlyList<string> Conhecidas { get; } =
        new[] { Fontes };
}
