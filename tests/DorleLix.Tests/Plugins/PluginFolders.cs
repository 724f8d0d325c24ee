using System.Text.Json;
using System.Text.Json.Nodes;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;

namespace DorleLix.Tests.Plugins;

/// <summary>Pastas de plugin para os testes, feitas a partir do exemplo em Plugins/Sample.</summary>
internal static class PluginFolders
{
    public static string Sample(string arquivo = "") =>
        Path.Combine(AppContext.BaseDirectory, "Plugins", "Sample", "retangulo", arquivo);

    public static string Temp() => Directory.CreateTempSubdirectory("plugins-").FullName;

    /// <summary>Copia o exemplo para <paramref name="pasta"/>, trocando campos do manifesto.</summary>
    public static string Copy(string pasta, params (string Campo, JsonNode Valor)[] campos)
    {
        Directory.CreateDirectory(pasta);
        File.Copy(Sample("main.py"), Path.Combine(pasta, "main.py"));
        var manifesto = JsonNode.Parse(File.ReadAllText(Sample("plugin.json")), null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        foreach (var (campo, valor) in campos)
            manifesto[campo] = valor;
        File.WriteAllText(Path.Combine(pasta, PluginCatalog.NomeManifesto), manifesto.ToJsonString());
        return pasta;
    }
}
