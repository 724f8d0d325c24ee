using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using Xunit;

namespace DorleLix.Tests.Plugins;

public class PluginGalleryTests
{
    [Fact]
    public void Gallery_reads_built_in_installed_and_development_folders()
    {
        var raiz = PluginFolders.Temp();
        var embutidos = Path.Combine(raiz, "embutidos");
        var instalados = Path.Combine(raiz, "instalados");
        PluginFolders.Copy(Path.Combine(embutidos, "retangulo"));
        Directory.CreateDirectory(Path.Combine(embutidos, "sem-manifesto"));
        PluginFolders.Copy(Path.Combine(instalados, "outro", "1.0"), ("id", "exemplo.outro"), ("versao", "1.0"));
        PluginFolders.Copy(Path.Combine(instalados, "outro", "1.2"), ("id", "exemplo.outro"), ("versao", "1.2"));
        var dev = PluginFolders.Copy(Path.Combine(raiz, "dev"), ("nome", "Retângulo em desenvolvimento"));

        var resultado = PluginCatalog.Descobrir(embutidos, instalados, [dev]);

        // O instalado vale pela versão mais nova; o mesmo id em desenvolvimento passa à frente do embutido.
        Assert.Collection(resultado.Plugins.OrderBy(p => p.Manifesto.Id),
            p => Assert.Equal(("1.2", PluginOrigem.Instalado), (p.Manifesto.Versao, p.Origem)),
            p => Assert.Equal((dev, PluginOrigem.Desenvolvimento), (p.PastaRaiz, p.Origem)));
        Assert.EndsWith("sem-manifesto", Assert.Single(resultado.Falhas).Caminho);
    }
}
