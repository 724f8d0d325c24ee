/*
 * Tests plugin discovery and the plugins gallery. Two tests call PluginCatalog.Descobrir directly
 * on temporary folders filled by PluginFolders.Copy. The others point the global
 * CaminhosDiretorios and UserSettings folders at such folders, then build a PluginsViewModel
 * through Galeria, which wires in an account view model and a Python host. The view test shows the
 * page through Pagina. Part of that page stays unbuilt behind the account gate, so it reaches its
 * controls through Partes, which applies styles and templates down the tree before searching it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Plugins.Recraft;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using System.Reactive.Linq;
using DorleLix.Tests.Cloud;
using IconPacks.Avalonia.Lucide;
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
        // The layout is: one built-in plugin, one built-in folder with no manifest, and one
        // installed id in versions 1.0 and 1.2 under per-version folders. A development copy
        // shares the sample's id but has a new name.
        var raiz = PluginFolders.Temp();
        var embutidos = Path.Combine(raiz, "embutidos");
        var instalados = Path.Combine(raiz, "instalados");
        PluginFolders.Copy(Path.Combine(embutidos, "retangulo"));
        Directory.CreateDirectory(Path.Combine(embutidos, "sem-manifesto"));
        PluginFolders.Copy(Path.Combine(instalados, "outro", "1.0"), ("id", "exemplo.outro"), ("versao", "1.0"));
        PluginFolders.Copy(Path.Combine(instalados, "outro", "1.2"), ("id", "exemplo.outro"), ("versao", "1.2"));
        var dev = PluginFolders.Copy(Path.Combine(raiz, "dev"), ("nome", "Retângulo em desenvolvimento"));

        // Discovery takes the built-in folder, the installed folder and a list of development
        // folders. It returns the plugins it kept plus the folders it could not read.
        var resultado = PluginCatalog.Descobrir(embutidos, instalados, [dev]);

        // O instalado vale pela versão mais nova; o mesmo id em desenvolvimento passa à frente do embutido.
        Assert.Collection(resultado.Plugins.OrderBy(p => p.Manifesto.Id),
            p => Assert.Equal(("1.2", PluginOrigem.Instalado), (p.Manifesto.Versao, p.Origem)),
            p => Assert.Equal((dev, PluginOrigem.Desenvolvimento), (p.PastaRaiz, p.Origem)));
        // The manifest-less folder is the only failure, and it is reported by its path.
        Assert.EndsWith("sem-manifesto", Assert.Single(resultado.Falhas).Caminho);
    }

    [Fact]
    public async Task A_plugin_restricted_to_the_company_account_is_offered_to_that_account_only()
    {
        var raiz = PluginFolders.Temp();
        CaminhosDiretorios.PluginsEmbutidos = Path.Combine(raiz, "embutidos");
        CaminhosDiretorios.PluginsInstalados = Path.Combine(raiz, "instalados");
        // The setting is global, and other tests here set it to the sample, which would add a
        // third entry to the expected list.
        UserSettings.PluginsSettings.PastasDeDesenvolvimento = [];
        PluginFolders.Copy(Path.Combine(CaminhosDiretorios.PluginsEmbutidos, "livre"));
        // The second copy gets its own id and the restritoAContaDue flag; recraft is listed as
        // well, coming from the RecraftPluginViewModel that Galeria passes in.
        PluginFolders.Copy(Path.Combine(CaminhosDiretorios.PluginsEmbutidos, "restrito"), ("id", "exemplo.restrito"), ("restritoAContaDue", true));
        using var apolo = new StandIn("apolo", "--user", "ana@nimbus.example:s3nha:Ana");
        // ApoloApiClient reads its base address from this variable, so the account that Galeria
        // builds signs in against apolo.Url.
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        var (galeria, conta) = Galeria();

        // Sem a conta: fica fora da lista e não abre nem se pedido direto.
        Assert.Equal(["recraft", "exemplo.retangulo"], galeria.FilteredCatalog.Select(e => e.Id));
        // Opening the hidden entry by command still leaves SelectedEntry null, so the restriction
        // holds on opening as well as in the filtered list.
        await galeria.OpenPluginCommand.Execute(galeria.Catalog.Single(e => e.Id == "exemplo.restrito"));
        Assert.Null(galeria.SelectedEntry);

        conta.Email = "ana@nimbus.example";
        conta.Password = "s3nha";
        // The restricted entry appears after login without rebuilding the gallery, so the filter
        // follows the account's state.
        await conta.LoginCommand.Execute();
        Assert.Contains(galeria.FilteredCatalog, e => e.Id == "exemplo.restrito");
    }

    [Fact]
    public async Task Insert_reaches_the_open_document_or_fails_with_a_message_when_none_is_open()
    {
        // Built-in and installed folders both point at one empty folder, so the only script plugin
        // is the sample from the development folders.
        CaminhosDiretorios.PluginsEmbutidos = CaminhosDiretorios.PluginsInstalados = PluginFolders.Temp();
        UserSettings.PluginsSettings.PastasDeDesenvolvimento = [PluginFolders.Sample()];
        var (galeria, _) = Galeria();
        var pagina = (ScriptPluginViewModel)galeria.Catalog.Single(e => e.Id == "exemplo.retangulo").Pagina;
        // Generating first sets CaminhoSvgGerado, which the second insert is checked against.
        await pagina.GerarCommand.Execute();

        // With no handler on InsertIntoDocumentRequested, the insert ends with this message.
        await pagina.InserirNoDocumentoCommand.Execute();
        Assert.Equal("Não foi possível inserir o desenho no documento atual.", pagina.ErroMensagem);

        string inserido = null;
        var concluidas = 0;
        // The handler takes the document's place: it records the path and reports success through
        // the request's Concluido callback.
        galeria.InsertIntoDocumentRequested += pedido => { inserido = pedido.Caminho; pedido.Concluido!(true); };
        galeria.InsertedIntoDocument += () => concluidas++;
        await pagina.InserirNoDocumentoCommand.Execute();
        // The generated SVG's path must be the one sent, and InsertedIntoDocument must fire
        // exactly once.
        Assert.Equal((pagina.CaminhoSvgGerado, 1), (inserido, concluidas));
    }

    [AvaloniaFact]
    public void A_gallery_card_shows_its_plugin_and_opens_its_page()
    {
        CaminhosDiretorios.PluginsEmbutidos = CaminhosDiretorios.PluginsInstalados = PluginFolders.Temp();
        UserSettings.PluginsSettings.PastasDeDesenvolvimento = [PluginFolders.Sample()];
        var (galeria, _) = Galeria();
        var pagina = Pagina(galeria);

        // Plugins are off while no account is signed in, so the cards sit behind the gate, and
        // Partes builds them anyway.
        Assert.False(galeria.IsPluginsEnabled);
        var cartao = Partes<Button>(pagina).Single(b => b.DataContext is PluginCatalogEntry { Id: "exemplo.retangulo" });
        // The text blocks are expected in visual order: name, then the "dev" label, then the
        // description.
        Assert.Equal(["Retângulo", "dev", "Desenha um retângulo com a largura e a altura pedidas."],
            cartao.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Equal(PackIconLucideKind.Box, cartao.GetVisualDescendants().OfType<PackIconLucide>().Single().Kind);
        // The icon backdrop is told apart from other borders by its 96-pixel height.
        Assert.Equal(Color.Parse("#4B5563"), ((ISolidColorBrush)cartao.GetVisualDescendants().OfType<Border>().Single(b => b.Height == 96).Background!).Color);
        // Runs the card's own command with its parameter, as a click would.
        cartao.Command!.Execute(cartao.CommandParameter);
        Assert.Same(galeria.Catalog.Single(e => e.Id == "exemplo.retangulo").Pagina, galeria.SelectedPagina);
        Assert.Single(Partes<ScriptPluginView>(pagina));
    }

    /// <summary>The plugins page in a window, as the app shows it.</summary>
    internal static PluginsView Pagina(PluginsViewModel galeria)
    {
        // App resources and styles go in before the view is created so its resource lookups
        // resolve, and showing the window runs layout so the visual tree exists.
        HeadlessApp.LoadAppResources();
        var pagina = new PluginsView { DataContext = galeria };
        new Window { Content = pagina, Width = 1600, Height = 1000 }.Show();
        return pagina;
    }

    /// <summary>The page's controls of type T, the area behind the account's "plugins" gate
    /// included: the gate keeps it hidden (and so unbuilt by the layout), so its templates are
    /// applied here as the layout would apply them once the gate opens.</summary>
    internal static List<T> Partes<T>(Visual raiz)
    {
        // GetVisualDescendants only sees controls whose templates were applied, so Construir must
        // run first.
        Construir(raiz);
        return raiz.GetVisualDescendants().OfType<T>().ToList();
    }

    private static void Construir(Visual raiz)
    {
        // The children are snapshotted because styling and templating can change the tree while it
        // is walked.
        foreach (var filho in raiz.GetVisualChildren().OfType<Control>().ToList())
        {
            // Styling comes before the template because a style may set the template that
            // ApplyTemplate then builds; the recursion then reaches the new children.
            filho.ApplyStyling();
            filho.ApplyTemplate();
            Construir(filho);
        }
    }

    internal static (PluginsViewModel, AccountViewModel) Galeria()
    {
        // A single client is shared by the session and the account view model, and the account is
        // returned too so a test can log in through it.
        var api = new ApoloApiClient();
        var conta = new AccountViewModel(new AccountSession(api, new MemoryStore()), api);
        return (new PluginsViewModel(new RecraftPluginViewModel(new RecraftApiClient()), conta, new PythonPluginHost()), conta);
    }

    [Fact]
    public void An_unversioned_installed_plugin_with_a_libs_folder_is_loaded()
    {
        // The plugin sits directly under the installed folder with no version subfolder, next to a
        // libs folder that must yield neither a second plugin nor a failure.
        var instalados = Path.Combine(PluginFolders.Temp(), "instalados");
        var pasta = PluginFolders.Copy(Path.Combine(instalados, "retangulo"));
        Directory.CreateDirectory(Path.Combine(pasta, "libs"));
        var resultado = PluginCatalog.Descobrir(pastaInstalados: instalados);
        Assert.Equal(pasta, Assert.Single(resultado.Plugins).PastaRaiz);
        Assert.Empty(resultado.Falhas);
    }
}
