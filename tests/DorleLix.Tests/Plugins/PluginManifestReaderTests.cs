/*
 * Checks PluginManifestReader.Parse two ways. The sample manifest must read into the expected id,
 * entry, time limit, restriction flag and parameters. Each theory case starts from a minimal valid
 * manifest, changes one field, and must be refused with PluginManifestException.
 */
using System.Text.Json.Nodes;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using Xunit;

namespace DorleLix.Tests.Plugins;

public class PluginManifestReaderTests
{
    [Fact]
    public void Sample_manifest_is_read_with_its_defaults()
    {
        var m = PluginManifestReader.Parse(File.ReadAllText(PluginFolders.Sample("plugin.json")));

        Assert.Equal("exemplo.retangulo", m.Id);
        Assert.Equal("main.py", m.Entrada);
        Assert.Equal(30, m.TempoLimiteSegundos);
        Assert.False(m.RestritoAContaDue);
        Assert.Equal(new[] { "largura", "altura" }, m.Parametros.Select(p => p.Id));
        // Padrao is compared as a double, hence 40d.
        Assert.Equal(40d, m.Parametros[0].Padrao);
    }

    [Theory]
    [InlineData("\"id\": \"Exemplo\"")]                      // id fora do padrão
    [InlineData("\"apiVersion\": \"2.0\"")]                  // contrato mais novo
    [InlineData("\"entrada\": \"../fora.py\"")]              // entrada fora da pasta
    [InlineData("\"permissoes\": [\"disco\"]")]              // permissão desconhecida
    [InlineData("\"restritoAContaDue\": \"sim\"")]           // não booleano
    [InlineData("\"parametros\": [{\"id\": \"a\", \"tipo\": \"lista\", \"rotulo\": \"A\", \"opcoes\": [\"x\"], \"padrao\": \"y\"}]")]
    [InlineData("\"parametros\": [{\"id\": \"a\", \"tipo\": \"texto\", \"rotulo\": \"A\"}, {\"id\": \"a\", \"tipo\": \"texto\", \"rotulo\": \"B\"}]")]
    public void Invalid_manifests_are_refused(string campo)
    {
        // Um manifesto válido com só o campo testado trocado.
        var manifesto = JsonNode.Parse("{\"id\": \"x\", \"apiVersion\": \"1.0\", \"nome\": \"X\", \"descricao\": \"d\", \"versao\": \"1\"}")!.AsObject();
        // Each key of the snippet replaces or adds that key in the base. DeepClone is needed
        // because a JsonNode that already has a parent cannot be attached to another object.
        foreach (var (chave, valor) in JsonNode.Parse("{" + campo + "}")!.AsObject().ToList())
            manifesto[chave] = valor!.DeepClone();
        // Parse takes JSON text, so the edited object is serialized back first.
        Assert.Throws<PluginManifestException>(() => PluginManifestReader.Parse(manifesto.ToJsonString()));
    }
}
