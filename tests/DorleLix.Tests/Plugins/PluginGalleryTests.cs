using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Plugins.Recraft;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using System.Reactive.Linq;
using DorleLix.Tests.Cloud;
using Xunit;
using static DorleLix.Modules.Shared.Utils.Common;
using static DorleLix.Modules.Shared.Utils.Globals;

namespace DorleLix.Tests.Plugins;

// The gate test signs in through the sign-in stand-in, whose address is a process-wide variable.
[Collection("Cloud")]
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

    [Fact]
    public async Task A_plugin_restricted_to_the_company_account_is_offered_to_that_account_only()
    {
        var raiz = PluginFolders.Temp();
        CaminhosDiretorios.PluginsEmbutidos = Path.Combine(raiz, "embutidos");
        CaminhosDiretorios.PluginsInstalados = Path.Combine(raiz, "instalados");
        UserSettings.PluginsSettings.PastasDeDesenvolvimento = [];
        PluginFolders.Copy(Path.Combine(CaminhosDiretorios.PluginsEmbutidos, "livre"));
        PluginFolders.Copy(Path.Combine(CaminhosDiretorios.PluginsEmbutidos, "restrito"), ("id", "exemplo.restrito"), ("restritoAContaDue", true));
        using var apolo = new StandIn("apolo", "--user", "ana@nimbus.example:s3nha:Ana");
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        var (galeria, conta) = Galeria();

        // Sem a conta: fica fora da lista e não abre nem se pedido direto.
        Assert.Equal(["recraft", "exemplo.retangulo"], galeria.FilteredCatalog.Select(e => e.Id));
        await galeria.OpenPluginCommand.Execute(galeria.Catalog.Single(e => e.Id == "exemplo.restrito"));
        Assert.Null(galeria.SelectedEntry);

        conta.Email = "ana@nimbus.example";
        conta.Password = "s3nha";
        await conta.LoginCommand.Execute();
        Assert.Contains(galeria.FilteredCatalog, e => e.Id == "exemplo.restrito");
    }

    [Fact]
    public async Task Insert_reaches_the_open_document_or_fails_with_a_message_when_none_is_open()
    {
        CaminhosDiretorios.PluginsEmbutidos = CaminhosDiretorios.PluginsInstalados = PluginFolders.Temp();
        UserSettings.PluginsSettings.PastasDeDesenvolvimento = [PluginFolders.Sample()];
        var (galeria, _) = Galeria();
        var pagina = (ScriptPluginViewModel)galeria.Catalog.Single(e => e.Id == "exemplo.retangulo").Pagina;
        await pagina.GerarCommand.Execute();

        await pagina.InserirNoDocumentoCommand.Execute();
        Assert.Equal("Não foi possível inserir o desenho no documento atual.", pagina.ErroMensagem);

        string inserido = null;
        var concluidas = 0;
        galeria.InsertIntoDocumentRequested += pedido => { inserido = pedido.Caminho; pedido.Concluido!(true); };
        galeria.InsertedIntoDocument += () => concluidas++;
        await pagina.InserirNoDocumentoCommand.Execute();
        Assert.Equal((pagina.CaminhoSvgGerado, 1), (inserido, concluidas));
    }

    private static (PluginsViewModel, AccountViewModel) Galeria()
    {
        var api = new ApoloApiClient();
        var conta = new AccountViewModel(new AccountSession(api, new MemoryStore()), api);
        return (new PluginsViewModel(new RecraftPluginViewModel(new RecraftApiClient()), conta, new PythonPluginHost()), conta);
    }
}
