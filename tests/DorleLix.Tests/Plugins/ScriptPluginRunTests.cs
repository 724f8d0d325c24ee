/*
 * Runs plugins end to end through PythonPluginHost. Pagina discovers the sample as a development
 * plugin, builds its page with an empty run context and fills the first two number fields. The
 * tests then execute commands and read the output SVG file, the error message and the log. The
 * secret test calls the host directly on two copies that differ only in the segredos permission.
 */
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Plugins.Form;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace DorleLix.Tests.Plugins;

/// <summary>
/// O exemplo roda de verdade: PythonPluginHost com o python.exe e o ds5_host.py que o build copia
/// para Resources/ (fora do Windows, python.exe roda o python3 do PATH).
/// </summary>
public class ScriptPluginRunTests
{
    private static ScriptPluginViewModel Pagina(decimal largura)
    {
        var plugin = PluginCatalog.Descobrir(pastasDesenvolvimento: [PluginFolders.Sample()]).Plugins.Single();
        var pagina = new ScriptPluginViewModel(plugin, new PythonPluginHost(), provedorDeContexto: () => new PluginRunContext());
        // The number fields come in manifest order: largura first, then altura.
        var campos = pagina.Formulario.Campos.OfType<PluginNumberFieldViewModel>().ToList();
        campos[0].Valor = largura;
        campos[1].Valor = 12.5m;
        return pagina;
    }

    [Fact]
    public async Task Form_values_go_in_and_the_svg_comes_out_and_goes_to_the_workspace()
    {
        var pagina = Pagina(30);
        string enviado = null;
        pagina.EnviarParaAreaSolicitado += caminho => enviado = caminho;

        await pagina.GerarCommand.Execute();

        // An empty string, not null, is what a run without error leaves.
        Assert.Equal(string.Empty, pagina.ErroMensagem);
        // The expected text has 30.0 and 12.5, so this check depends on the script's number
        // format.
        Assert.Contains("<rect x=\"0\" y=\"0\" width=\"30.0\" height=\"12.5\"", File.ReadAllText(pagina.CaminhoSvgGerado));
        await pagina.EnviarParaAreaCommand.Execute();
        Assert.Equal(pagina.CaminhoSvgGerado, enviado);
    }

    [Fact]
    public async Task A_script_that_raises_reports_its_error_and_no_svg()
    {
        // A width of 0 makes the sample script raise ValueError; its type and message reach
        // ErroMensagem, and the traceback stays in Log.
        var pagina = Pagina(0);

        await pagina.GerarCommand.Execute();

        Assert.Equal("ValueError: largura e altura precisam ser maiores que zero", pagina.ErroMensagem);
        Assert.Null(pagina.CaminhoSvgGerado);
        Assert.Contains("Traceback", pagina.Log);
    }

    [Fact]
    public async Task The_secret_reaches_only_a_script_that_declares_segredos_and_never_the_input_file()
    {
        var com = PluginFolders.Copy(Path.Combine(PluginFolders.Temp(), "com"), ("permissoes", new JsonArray("segredos")));
        var sem = PluginFolders.Copy(Path.Combine(PluginFolders.Temp(), "sem"));
        // Both copies get the same script, which puts contexto.get('segredo') into the SVG, so
        // only the permission differs between them.
        foreach (var pasta in new[] { com, sem })
            File.WriteAllText(Path.Combine(pasta, "main.py"),
                "def gerar(parametros, contexto):\n    return '<svg><desc>%s</desc></svg>' % contexto.get('segredo')\n");

        async Task<string> Rodar(string pasta)
        {
            var plugin = PluginCatalog.Descobrir(pastasDesenvolvimento: [pasta]).Plugins.Single();
            var resultado = await new PythonPluginHost().ExecutarAsync(
                plugin, new Dictionary<string, object>(), new PluginRunContext { Segredo = "chave-123" });
            // The host writes entrada.json beside the output SVG, and the secret must not appear
            // in it in either case.
            Assert.DoesNotContain("chave-123", File.ReadAllText(Path.Combine(Path.GetDirectoryName(resultado.CaminhoSvg)!, "entrada.json")));
            return File.ReadAllText(resultado.CaminhoSvg);
        }

        Assert.Contains("<desc>chave-123</desc>", await Rodar(com));
        // Without segredos the script gets no value, and Python's % formatting prints None.
        Assert.Contains("<desc>None</desc>", await Rodar(sem));
    }
}
