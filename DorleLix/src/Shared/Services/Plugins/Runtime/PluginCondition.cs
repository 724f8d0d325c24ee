/*
 * Turns a visivelSe condition string into a tree of nodes and evaluates that tree against a
 * dictionary of current parameter values. Parse tokenizes the whole text first, into a list that
 * ends with a Fim token. A recursive-descent Parser then walks that list by index, building nodes
 * and recording the referenced ids and the id-op-literal comparisons as it meets them. ExigirFim
 * rejects leftover tokens, and only the root node is kept. Avaliar delegates to that root, whose
 * nodes use the static helpers EhVerdade, Comparar, TentarNumero and ComoTexto, and nothing in the
 * tree changes after construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>Uma comparação (<c>id op literal</c>) dentro de uma condição <c>visivelSe</c>.</summary>
public readonly record struct PluginConditionComparacao(string Id, string Operador, object? Literal);

/// <summary>
/// Condição <c>visivelSe</c> de um parâmetro do manifesto, em forma de expressão.
///
/// Gramática (precedência de <c>&amp;&amp;</c> sobre <c>||</c>)::
///
/// <code>
///   expr     := e ('||' e)*
///   e        := unario ('&amp;&amp;' unario)*
///   unario   := '!' unario | primario
///   primario := '(' expr ')' | 'true' | 'false' | id op literal | id
///   op       := '==' '!=' '&lt;' '&lt;=' '&gt;' '&gt;='
///   identificador := (letra | '_') (letra | dígito | '_')*
///   literal  := texto entre aspas simples ou duplas | número | 'true' | 'false'
/// </code>
///
/// Quando os dois lados são número, a comparação é numérica (igualdade com tolerância
/// de 1e-9). Fora disso só valem <c>==</c> e <c>!=</c>: dois lógicos comparam-se como
/// lógicos, o resto como texto, diferenciando caixa alta/baixa. Um parâmetro sem valor
/// nunca é igual a nada.
/// </summary>
public sealed class PluginCondition
{
    /// <summary>
    /// Root of the parsed tree, set once in the constructor; Avaliar only delegates to it.
    /// </summary>
    private readonly Node _raiz;

    private PluginCondition(
        Node raiz,
        IReadOnlyList<string> idsReferenciados,
        IReadOnlyList<PluginConditionComparacao> comparacoes)
    {
        _raiz = raiz;
        IdsReferenciados = idsReferenciados;
        Comparacoes = comparacoes;
    }

    /// <summary>Comparações <c>id op literal</c> da expressão, em ordem de aparição.</summary>
    public IReadOnlyList<PluginConditionComparacao> Comparacoes { get; }

    /// <summary>Ids referenciados na expressão, em ordem de aparição e sem repetição.</summary>
    public IReadOnlyList<string> IdsReferenciados { get; }

    /// <summary>
    /// Interpreta o texto. Uma condição vazia ou mal formada lança
    /// <see cref="PluginManifestException"/>.
    /// </summary>
    public static PluginCondition Parse(string texto)
    {
        // Without this check, whitespace-only text would tokenize to just Fim and fail later in
        // LerPrimario with the less helpful "expected a parameter, got ''" message.
        if (string.IsNullOrWhiteSpace(texto))
        {
            throw new PluginManifestException("A condição 'visivelSe' está vazia.");
        }

        // Tokenizing finishes before parsing starts, so a lexical error such as an unclosed quote
        // is reported even when a syntax error appears earlier in the text.
        Parser parser = new(Tokenizar(texto), texto);
        Node raiz = parser.LerExpressao();
        // Without this, "a b" would parse as just "a" and the trailing identifier would be
        // silently ignored.
        parser.ExigirFim();
        return new PluginCondition(raiz, parser.IdsReferenciados, parser.Comparacoes);
    }

    /// <summary>Avalia a condição sobre os valores vigentes (o estado da UI).</summary>
    public bool Avaliar(IReadOnlyDictionary<string, object> valores)
    {
        return _raiz.Avaliar(valores);
    }

    // ------------------------------------------------------------------
    // Tokenizer
    // ------------------------------------------------------------------

    private static List<Token> Tokenizar(string texto)
    {
        // Scans left to right with index i, and each branch consumes its characters and then
        // continues. Branch order matters: two-character operators are tried before one-character
        // ones, so "<=" is never read as "<" followed by a stray "=". A lone '=', '&' or '|'
        // reaches the final throw.
        List<Token> tokens = new();
        int i = 0;
        while (i < texto.Length)
        {
            char c = texto[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // Tokens carry their start index; Numero stays 0 and Logico stays false for tokens
            // that are not numbers or booleans.
            if (c == '(') { tokens.Add(new Token(TipoToken.AbreParen, "(", 0, false, i)); i++; continue; }
            if (c == ')') { tokens.Add(new Token(TipoToken.FechaParen, ")", 0, false, i)); i++; continue; }

            // The opening quote decides the closing one, so the other quote kind is ordinary text
            // inside; for example "it's" needs no escape.
            if (c == '"' || c == '\'')
            {
                int inicio = i;
                char aspas = c;
                i++;
                StringBuilder sb = new();
                while (i < texto.Length && texto[i] != aspas)
                {
                    // Uma barra invertida antes da aspa ou dela mesma escapa o caractere.
                    if (texto[i] == '\\' && i + 1 < texto.Length && (texto[i + 1] == aspas || texto[i + 1] == '\\'))
                    {
                        // Skipping the backslash here makes the following Append copy the escaped
                        // character, so 'it\'s' yields it's and '\\' yields a single backslash. A
                        // backslash before any other character is kept as typed.
                        i++;
                    }

                    sb.Append(texto[i]);
                    i++;
                }

                if (i >= texto.Length)
                {
                    throw new PluginManifestException($"Texto sem aspas de fechamento na condição, na posição {inicio}: \"{texto}\".");
                }

                // Consumes the closing quote; the token's position stays at the opening quote.
                i++;
                tokens.Add(new Token(TipoToken.Texto, sb.ToString(), 0, false, inicio));
                continue;
            }

            // A '-' starts a number only when a digit follows it directly. Otherwise no branch
            // accepts '-', so "- 1" or "-x" end at the unexpected-character error.
            if (char.IsDigit(c) || (c == '-' && i + 1 < texto.Length && char.IsDigit(texto[i + 1])))
            {
                int inicio = i;
                if (texto[i] == '-')
                {
                    i++;
                }

                // Digits and dots are gathered greedily with no structure check, so "1.2.3" is
                // collected whole and then rejected by TryParse. Exponents are not scanned: "1e5"
                // becomes the number 1 followed by the identifier e5.
                while (i < texto.Length && (char.IsDigit(texto[i]) || texto[i] == '.'))
                {
                    i++;
                }

                string valor = texto[inicio..i];
                // Invariant culture makes '.' the decimal separator whatever the machine's locale.
                if (!double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out double numero))
                {
                    throw new PluginManifestException($"Número inválido '{valor}' na condição \"{texto}\".");
                }

                tokens.Add(new Token(TipoToken.Numero, valor, numero, false, inicio));
                continue;
            }

            // char.IsLetter accepts any Unicode letter, so accented ids are valid. The keyword
            // test is case-sensitive, so "True" becomes an identifier.
            if (char.IsLetter(c) || c == '_')
            {
                int inicio = i;
                while (i < texto.Length && (char.IsLetterOrDigit(texto[i]) || texto[i] == '_'))
                {
                    i++;
                }

                string palavra = texto[inicio..i];
                if (palavra == "true" || palavra == "false")
                {
                    tokens.Add(new Token(TipoToken.Booleano, palavra, 0, palavra == "true", inicio));
                }
                else
                {
                    tokens.Add(new Token(TipoToken.Identificador, palavra, 0, false, inicio));
                }

                continue;
            }

            // The bound check keeps Substring from reading past the end when c is the last
            // character.
            if (i + 1 < texto.Length)
            {
                string par = texto.Substring(i, 2);
                if (par == "==" || par == "!=" || par == "<=" || par == ">=" || par == "&&" || par == "||")
                {
                    tokens.Add(new Token(TipoToken.Operador, par, 0, false, i));
                    i += 2;
                    continue;
                }
            }

            if (c == '!' || c == '<' || c == '>')
            {
                tokens.Add(new Token(TipoToken.Operador, c.ToString(), 0, false, i));
                i++;
                continue;
            }

            throw new PluginManifestException(
                $"Caractere inesperado '{c}' na posição {i} da condição \"{texto}\".");
        }

        // The Fim sentinel lets the Parser read Atual without bounds checks, because no parser
        // step ever consumes it.
        tokens.Add(new Token(TipoToken.Fim, string.Empty, 0, false, texto.Length));
        return tokens;
    }

    // ------------------------------------------------------------------
    // Avaliação
    // ------------------------------------------------------------------

    private static bool EhVerdade(object? valor)
    {
        // Truthiness of a bare id: null, false, exact zero as double or int, and the empty string
        // are false; NaN is also false because the comparison with Epsilon fails. Any other
        // non-null value, of any type, counts as true.
        return valor switch
        {
            null => false,
            bool b => b,
            double d => Math.Abs(d) > double.Epsilon,
            int el => el != 0,
            string s => !string.IsNullOrEmpty(s),
            _ => true,
        };
    }

    /// <summary>
    /// A missing parameter arrives as null, fails TentarNumero, and so drops to the text/boolean
    /// path.
    /// </summary>
    private static bool Comparar(object? atual, string operador, object literal)
    {
        // Comparação NUMÉRICA quando os dois lados são número.
        if (TentarNumero(atual, out double a) && TentarNumero(literal, out double b))
        {
            // Equality uses a 1e-9 tolerance, so a value of 0.1 + 0.2 equals the literal 0.3; the
            // ordering operators compare exactly.
            return operador switch
            {
                "==" => Math.Abs(a - b) < 1e-9,
                "!=" => Math.Abs(a - b) >= 1e-9,
                "<" => a < b,
                "<=" => a <= b,
                ">" => a > b,
                ">=" => a >= b,
                _ => false,
            };
        }

        // Texto e lógico só admitem igualdade e diferença.
        if (operador != "==" && operador != "!=")
        {
            // A text comparison like x < "b" is always false, so !(x < "b") is always true.
            return false;
        }

        bool igual;
        if (atual is null)
        {
            // A missing value is never equal, so "==" yields false and "!=" yields true.
            igual = false;
        }
        else if (atual is bool abl && literal is bool bbl)
        {
            igual = abl == bbl;
        }
        else
        {
            // Mixed types meet as text: a current bool true against the literal "true" compares
            // "true" with "true" and is equal, and a current string "5" against the number 5 is
            // compared as "5" against "5".
            igual = string.Equals(
                ComoTexto(atual),
                ComoTexto(literal),
                StringComparison.Ordinal);
        }

        return operador == "==" ? igual : !igual;
    }

    /// <summary>
    /// Only these four types count as numbers; a long, or a numeric string such as "5", does not.
    /// </summary>
    private static bool TentarNumero(object? valor, out double numero)
    {
        switch (valor)
        {
            case double d:
                numero = d;
                return true;
            case int i:
                numero = i;
                return true;
            case float f:
                numero = f;
                return true;
            case decimal dec:
                numero = (double)dec;
                return true;
            default:
                numero = 0;
                return false;
        }
    }

    /// <summary>
    /// Doubles are formatted invariantly so 2.5 becomes "2.5" on every locale, matching how number
    /// literals were parsed.
    /// </summary>
    private static string ComoTexto(object? valor)
    {
        return valor switch
        {
            null => string.Empty,
            bool b => b ? "true" : "false",
            double d => d.ToString(CultureInfo.InvariantCulture),
            _ => valor.ToString() ?? string.Empty,
        };
    }

    // ------------------------------------------------------------------
    // Tipos internos
    // ------------------------------------------------------------------

    private enum TipoToken
    {
        Identificador,
        Numero,
        Texto,
        Booleano,
        /// <summary>
        /// Covers comparison operators, &amp;&amp; and || and '!'; the parser tells them apart by
        /// Valor.
        /// </summary>
        Operador,
        AbreParen,
        FechaParen,
        Fim,
    }

    /// <summary>
    /// Numero is meaningful only for Numero tokens and Logico only for Booleano tokens; Valor holds
    /// the source text, or the unescaped contents for Texto.
    /// </summary>
    private readonly record struct Token(
        TipoToken Tipo,
        string Valor,
        double Numero,
        bool Logico,
        int Posicao);

    /// <summary>
    /// Descendente recursivo da gramática. Recolhe os ids referenciados e as
    /// comparações do tipo <c>id op literal</c> à medida que as lê.
    /// </summary>
    private sealed class Parser
    {
        private readonly List<Token> _tokens;
        private readonly string _origem;
        /// <summary>
        /// Index into _tokens that only moves forward, and every advance follows a type check that
        /// excludes Fim, so it never passes the sentinel.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Deduplicated with ordinal comparison and kept in order of first appearance.
        /// </summary>
        private readonly List<string> _ids = new();
        /// <summary>
        /// Not deduplicated: the same comparison written twice appears twice.
        /// </summary>
        private readonly List<PluginConditionComparacao> _comparacoes = new();

        public Parser(List<Token> tokens, string origem)
        {
            _tokens = tokens;
            _origem = origem;
        }

        /// <summary>
        /// Returns the live lists, which PluginCondition keeps after Parse, so the parser must not
        /// be reused.
        /// </summary>
        public IReadOnlyList<string> IdsReferenciados => _ids;
        public IReadOnlyList<PluginConditionComparacao> Comparacoes => _comparacoes;

        private Token Atual => _tokens[_pos];

        public void ExigirFim()
        {
            if (Atual.Tipo != TipoToken.Fim)
            {
                throw new PluginManifestException(
                    $"Sobrou '{Atual.Valor}' no fim da condição \"{_origem}\".");
            }
        }

        /// <summary>
        /// Builds a left-leaning tree: "a || b || c" becomes Ou(Ou(a, b), c).
        /// </summary>
        public Node LerExpressao()
        {
            Node esquerda = LerE();
            while (Atual.Tipo == TipoToken.Operador && Atual.Valor == "||")
            {
                _pos++;
                Node direita = LerE();
                esquerda = new OuNode(esquerda, direita);
            }

            return esquerda;
        }

        /// <summary>
        /// Each operand of || is read through this method, which gives &amp;&amp; higher
        /// precedence: "a || b &amp;&amp; c" becomes Ou(a, E(b, c)).
        /// </summary>
        private Node LerE()
        {
            Node esquerda = LerUnario();
            while (Atual.Tipo == TipoToken.Operador && Atual.Valor == "&&")
            {
                _pos++;
                Node direita = LerUnario();
                esquerda = new ENode(esquerda, direita);
            }

            return esquerda;
        }

        private Node LerUnario()
        {
            if (Atual.Tipo == TipoToken.Operador && Atual.Valor == "!")
            {
                _pos++;
                // The recursion allows stacked negations such as "!!a".
                return new NaoNode(LerUnario());
            }

            return LerPrimario();
        }

        private Node LerPrimario()
        {
            Token token = Atual;

            if (token.Tipo == TipoToken.AbreParen)
            {
                _pos++;
                Node interno = LerExpressao();
                token = Atual;
                if (token.Tipo != TipoToken.FechaParen)
                {
                    throw new PluginManifestException(
                        $"Faltou ')' na condição \"{_origem}\".");
                }

                _pos++;
                return interno;
            }

            // A boolean on the left of an operator is not a comparison: in "true == x", the "=="
            // is left unread and ExigirFim then throws.
            if (token.Tipo == TipoToken.Booleano)
            {
                bool valor = token.Logico;
                _pos++;
                return new ConstanteNode(valor);
            }

            // Numbers and texts cannot start a primary, so "5 < x" is rejected here.
            if (token.Tipo != TipoToken.Identificador)
            {
                throw new PluginManifestException(
                    $"Esperava um parâmetro na condição \"{_origem}\", veio '{token.Valor}'.");
            }

            string id = token.Valor;
            if (!_ids.Contains(id, StringComparer.Ordinal))
            {
                _ids.Add(id);
            }

            _pos++;
            token = Atual;
            // Only comparison operators are consumed here; "&&", "||" or ")" are left for the
            // callers up the chain.
            if (token.Tipo == TipoToken.Operador
                && (token.Valor == "==" || token.Valor == "!=" || token.Valor == "<"
                    || token.Valor == "<=" || token.Valor == ">" || token.Valor == ">="))
            {
                _pos++;
                // The right side must be a literal, so comparing two ids ("a == b") fails in
                // LerLiteral.
                object literal = LerLiteral();
                _comparacoes.Add(new PluginConditionComparacao(id, token.Valor, literal));
                return new ComparacaoNode(id, token.Valor, literal);
            }

            // A bare id is tested for truthiness with EhVerdade when evaluated.
            return new VerdadeNode(id);
        }

        private object LerLiteral()
        {
            switch (Atual.Tipo)
            {
                case TipoToken.Texto:
                    string texto = Atual.Valor;
                    _pos++;
                    return texto;
                case TipoToken.Numero:
                    double numero = Atual.Numero;
                    _pos++;
                    // Every number literal is stored as a boxed double, whatever its spelling.
                    return numero;
                case TipoToken.Booleano:
                    bool logico = Atual.Logico;
                    _pos++;
                    return logico;
                default:
                    throw new PluginManifestException(
                        $"Esperava um valor depois do operador na condição \"{_origem}\", veio '{Atual.Valor}'.");
            }
        }
    }

    // ------------------------------------------------------------------
    // Nós da árvore
    // ------------------------------------------------------------------

    private abstract class Node
    {
        /// <summary>
        /// Evaluation only reads the dictionary; nodes hold no state that changes between calls.
        /// </summary>
        public abstract bool Avaliar(IReadOnlyDictionary<string, object> valores);

    }

    /// <summary>Uma constante lógica lida direto do texto (<c>true</c> ou <c>false</c>).</summary>
    private sealed class ConstanteNode : Node
    {
        private readonly bool _valor;
        public ConstanteNode(bool valor) { _valor = valor; }
        public override bool Avaliar(IReadOnlyDictionary<string, object> valores) { return _valor; }
    }

    private sealed class ENode : Node
    {
        private readonly Node _a;
        private readonly Node _b;
        public ENode(Node a, Node b) { _a = a; _b = b; }
        /// <summary>
        /// Uses C#'s short-circuit &amp;&amp;, so the right subtree is skipped when the left is
        /// false.
        /// </summary>
        public override bool Avaliar(IReadOnlyDictionary<string, object> v) { return _a.Avaliar(v) && _b.Avaliar(v); }
    }

    private sealed class OuNode : Node
    {
        private readonly Node _a;
        private readonly Node _b;
        public OuNode(Node a, Node b) { _a = a; _b = b; }
        /// <summary>
        /// Short-circuits the same way: the right subtree is skipped when the left is true.
        /// </summary>
        public override bool Avaliar(IReadOnlyDictionary<string, object> v) { return _a.Avaliar(v) || _b.Avaliar(v); }
    }

    private sealed class NaoNode : Node
    {
        private readonly Node _a;
        public NaoNode(Node a) { _a = a; }
        public override bool Avaliar(IReadOnlyDictionary<string, object> v) { return !_a.Avaliar(v); }
    }

    private sealed class VerdadeNode : Node
    {
        private readonly string _id;
        public VerdadeNode(string id) { _id = id; }

        public override bool Avaliar(IReadOnlyDictionary<string, object> v)
        {
            // A key missing from the dictionary makes the id false.
            return v.TryGetValue(_id, out object? valor) && EhVerdade(valor);
        }
    }

    private sealed class ComparacaoNode : Node
    {
        private readonly string _id;
        private readonly string _operador;
        private readonly object _literal;
        public ComparacaoNode(string id, string operador, object literal)
        {
            _id = id;
            _operador = operador;
            _literal = literal;
        }

        public override bool Avaliar(IReadOnlyDictionary<string, object> v)
        {
            // The TryGetValue result is ignored on purpose: a missing key leaves atual null, and
            // Comparar treats null as unequal to everything.
            v.TryGetValue(_id, out object? atual);
            return Comparar(atual, _operador, _literal);
        }
    }
}
