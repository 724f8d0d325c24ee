using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

/// <summary>
/// O "mensageiro": como o painel de um plugin conversa com o TelraVik.
///
/// Este arquivo fecha essa volta pelo lado do aplicativo:
///   - a página do painel ganha um objeto `ds5` (injetado por
///     <see cref="PluginPanelProtocol.Script"/>);
///   - <c>ds5.enviarSvg(svg, modo)</c> chega aqui por <c>postMessage</c>, o desenho é
///     conferido e só então é usado.
///
/// <b>Segurança:</b> a página carrega pelo host virtual
/// <see cref="PluginPanelProtocol.HostVirtual"/> (https). A ponte é por mensagem, nunca por acesso direto,
/// e <see cref="PluginPanelProtocol.TryParse"/> aceita <b>apenas</b> o tipo de mensagem conhecido.
/// </summary>
public sealed record PluginPanelRequest(int Id, string Modo, string Svg)
{
    public int Id { get; init; } = Id;
    public string Modo { get; init; } = Modo;
    public string Svg { get; init; } = Svg;
}

/// <summary>
/// Both ends of the panel bridge live here. The script sends {tipo, id, modo, svg} and expects {id,
/// ok, erro} back, so the names used in Script, TryParse and Resposta must change together.
/// </summary>
public static class PluginPanelProtocol
{
    /// <summary>Tipo da única mensagem que o painel tem permissão de enviar.</summary>
    public const string TipoEnviarSvg = "enviarSvg";
    /// <summary>
    /// These are the only two modes TryParse accepts. Any other modo makes the whole message
    /// invalid.
    /// </summary>
    public const string ModoNovo = "novo";
    public const string ModoInserir = "inserir";

    /// <summary>Isto só barra lixo despropositado.</summary>
    public const int TamanhoMaximoDoSvg = 64 * 1024 * 1024;

    /// <summary>
    /// Host virtual que serve a pasta do plugin.
    /// Derivado do <b>id</b> do plugin, nunca do nome da pasta.
    /// </summary>
    public static string HostVirtual(string pluginId) => pluginId + ".ds5-plugin.local";

    public static string Origem(string pluginId) => "https://" + HostVirtual(pluginId);

    /// <summary>
    /// GetFileName keeps only the last path segment, so the panel file must sit directly in the
    /// served folder. EscapeDataString turns a space into %20.
    /// </summary>
    public static string Url(string pluginId, string arquivoDoPainel)
        => Origem(pluginId) + "/" + Uri.EscapeDataString(Path.GetFileName(arquivoDoPainel));

    /// <summary>
    /// Lê a mensagem que a página mandou. Devolve false para qualquer coisa fora do protocolo —
    /// inclusive JSON inválido: a página não é de confiança e não pode derrubar o aplicativo.
    /// </summary>
    public static bool TryParse(string? json, out PluginPanelRequest? pedido)
    {
        pedido = null;
        try
        {
            using var doc = JsonDocument.Parse(json!);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object) return false;
            // Only the known message type gets through. A valid SVG sent under any other tipo is
            // rejected too.
            if (!Texto(raiz, "tipo", out var tipo) || tipo != TipoEnviarSvg) return false;
            // id must be a JSON number that fits Int32: 7 passes, while 7.5 and 3000000000 are
            // rejected.
            if (!raiz.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number
                || !idEl.TryGetInt32(out var id))
                return false;
            if (Texto(raiz, "modo", out var modo) is false || (modo is not ModoNovo and not ModoInserir))
                return false;
            // An empty svg string still passes here; ValidarSvg is what turns it away.
            if (Texto(raiz, "svg", out var svg) is false) return false;
            pedido = new PluginPanelRequest(id, modo, svg);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool Texto(JsonElement objeto, string nome, out string valor)
    {
        valor = string.Empty;
        // `is var _` always matches, so it only assigns valor; the result rests on the two checks
        // before it.
        return objeto.TryGetProperty(nome, out var el)
               && el.ValueKind == JsonValueKind.String
               && (valor = el.GetString() ?? string.Empty) is var _;
    }

    /// <summary>
    /// Confere o desenho antes de ele ser usado.
    ///
    /// É <b>XML</b>, não regex: o desenho vem de fora e não é de confiança.
    ///
    /// Só limites de <b>segurança/sanidade</b> (tamanho e presença na área de trabalho), nunca
    /// de acabamento visual.
    /// </summary>
    /// <returns>Mensagem de erro, ou null se estiver tudo certo.</returns>
    public static string? ValidarSvg(string? svg, double areaLarguraMm, double areaAlturaMm)
    {
        if (string.IsNullOrWhiteSpace(svg))
            return "O editor não enviou nenhum desenho.";
        // Length counts UTF-16 chars, so the limit is 67,108,864 characters.
        if (svg.Length > TamanhoMaximoDoSvg)
            return "O desenho é grande demais para ser usado (mais de 64 MB).";

        string? largura = null, altura = null;
        try
        {
            // DtdProcessing.Prohibit: um DOCTYPE com entidade é rejeitado, em vez de ser
            // expandido — esse SVG vem de um componente web, não é de confiança.
            var ajustes = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(svg), ajustes);
            // MoveToContent skips the XML declaration, comments and whitespace. LocalName ignores
            // any prefix, so <s:svg> also passes.
            if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.LocalName, "svg", StringComparison.Ordinal))
                return "O editor enviou algo que não é um SVG.";
            // Size is read while the reader still sits on the root element. After the loop below
            // moves on, these attributes are no longer reachable.
            largura = reader.GetAttribute("width");
            altura = reader.GetAttribute("height");
            // Lê o resto para conferir que o documento inteiro é XML válido.
            while (reader.Read()) { }
        }
        catch (XmlException)
        {
            return "O desenho enviado pelo editor não é um SVG válido.";
        }

        return ConferirArea(largura, altura, areaLarguraMm, areaAlturaMm);
    }

    // ^\s*(num)mm\s*$ — tamanho escrito em milímetros.
    private static readonly Regex Milimetros = new(@"^\s*(?<v>\d+(?:\.\d+)?)\s*mm\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <returns>Mensagem de erro quando o desenho passa da área de trabalho.</returns>
    private static string? ConferirArea(string? largura, string? altura, double areaLarguraMm, double areaAlturaMm)
    {
        if (areaLarguraMm <= 0 || areaAlturaMm <= 0) return null; // área desconhecida: não recusar
        // Without both width and height the drawing's size is unknown, and it is accepted.
        if (largura is null || altura is null) return null;

        // Only a plain "number mm" is judged. "210mm" and " 210.5 mm " match, while "210", "8in",
        // "100%" or "-5mm" are accepted unchecked.
        var m1 = Milimetros.Match(largura);
        var m2 = Milimetros.Match(altura);
        if (!m1.Success || !m2.Success) return null; // unidade ou formato fora do esperado: não julgar
        double w = double.Parse(m1.Groups["v"].Value, CultureInfo.InvariantCulture);
        double h = double.Parse(m2.Groups["v"].Value, CultureInfo.InvariantCulture);
        // Example: width 300mm and height 200mm on a 250 x 400 area fails on width and returns the
        // message below.
        if (w <= areaLarguraMm && h <= areaAlturaMm) return null;

        return $"O desenho ocupa {w:0} x {h:0} mm e não cabe na área de {areaLarguraMm:0} x {areaAlturaMm:0} mm desta máquina. Diminua a largura.";
    }

    /// <summary>Resposta ao painel (confirma ou recusa o envio).</summary>
    public static string Resposta(int id, bool ok, string? erro = null)
        => JsonSerializer.Serialize(new { id, ok, erro });

    /// <summary>
    /// Script injetado na página do painel.
    /// Expõe <c>ds5.enviarSvg(svg, modo)</c> e nada mais — é a superfície inteira da ponte
    /// no lado do painel.
    /// </summary>
    public const string Script = """
        (() => {
          "use strict";
          if (!window.chrome || !window.chrome.webview) return;
          const pendentes = new Map();
          let proximo = 0;
          window.chrome.webview.addEventListener("message", (evento) => {
            const resposta = evento.data;
            if (!resposta || typeof resposta.id !== "number") return;
            const pedido = pendentes.get(resposta.id);
            if (!pedido) return;
            pendentes.delete(resposta.id);
            if (resposta.ok) pedido.resolve();
            else pedido.reject(new Error(resposta.erro || "O TelraVik não conseguiu usar o desenho."));
          });
          const enviarSvg = (svg, modo) => new Promise((resolve, reject) => {
            const id = ++proximo;
            pendentes.set(id, { resolve, reject });
            window.chrome.webview.postMessage({ tipo: "enviarSvg", id, modo, svg });
          });
          Object.defineProperty(globalThis, "ds5", {
            value: Object.freeze({ enviarSvg }),
            configurable: false,
            writable: false,
          });
        })();
        """;
}
