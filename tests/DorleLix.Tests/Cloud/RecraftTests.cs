/*
 * Exercises the Recraft integration against a "recraft" host that accepts a single token, "tok-1":
 * first through RecraftApiClient directly, then through the plugins page. The UI test finds
 * controls by their content, watermark, password char or command, types the token and a prompt,
 * and executes the commands itself. Between steps it runs pending dispatcher jobs so bindings and
 * can-execute states catch up before they are read.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using DorleLix.Modules.Shared.Services.Plugins.Recraft;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;
using static DorleLix.Tests.Plugins.PluginGalleryTests;

namespace DorleLix.Tests.Cloud;

[Collection("Cloud")]
public class RecraftTests
{
    [Fact]
    public async Task Generates_a_vector_with_the_account_token_and_refuses_a_wrong_one()
    {
        using var server = new StandIn("recraft", "--token", "tok-1");
        Environment.SetEnvironmentVariable(RecraftApiClient.BaseUrlVariable, server.Url + "v1/");
        var client = new RecraftApiClient();

        // The host puts the prompt into the returned SVG, which lets the check below see that the
        // prompt was sent.
        var svg = System.Text.Encoding.UTF8.GetString(await client.GenerateVectorAsync("raposa na neve", "tok-1"));
        Assert.StartsWith("<svg", svg);
        Assert.Contains("raposa na neve", svg);

        // Any token other than "tok-1" yields RecraftApiException instead of bytes, with a message
        // naming the invalid token.
        var error = await Assert.ThrowsAsync<RecraftApiException>(() => client.GenerateVectorAsync("raposa", "outro"));
        Assert.StartsWith("Token da Recraft inválido", error.Message);
    }

    [AvaloniaFact]
    public async Task A_token_typed_in_the_plugins_page_enables_Conectar_and_a_generation_lands_in_the_history()
    {
        using var server = new StandIn("recraft", "--token", "tok-1");
        Environment.SetEnvironmentVariable(RecraftApiClient.BaseUrlVariable, server.Url + "v1/");
        var (galeria, _) = Galeria();
        var pagina = Pagina(galeria);
        var cartao = Partes<Button>(pagina).Single(b => b.DataContext is PluginCatalogEntry { Id: "recraft" });
        // Opens the Recraft card, which shows its connect panel.
        cartao.Command!.Execute(cartao.CommandParameter);

        var conectar = Partes<Button>(pagina).Single(b => Equals(b.Content, "Conectar"));
        // "Conectar" starts disabled while no token has been typed.
        Assert.False(conectar.IsEffectivelyEnabled);
        // The token box is the only TextBox masked with '•'.
        Partes<TextBox>(pagina).Single(t => t.PasswordChar == '•').Text = "tok-1";
        // Runs queued UI jobs so the typed text reaches the view model and the command's
        // can-execute is updated.
        Dispatcher.UIThread.RunJobs();
        Assert.True(conectar.IsEffectivelyEnabled);
        conectar.Command!.Execute(null);

        // The prompt box is the one whose watermark starts with "Ex.:".
        Partes<TextBox>(pagina).Single(t => t.Watermark!.StartsWith("Ex.:")).Text = "raposa na neve";
        Dispatcher.UIThread.RunJobs();
        var gerar = Partes<Button>(pagina).Single(b => b.Command == galeria.Recraft.GenerateCommand);
        gerar.Command!.Execute(null);
        // Generation runs asynchronously, so wait until a history card shows the prompt.
        await Until(() => Partes<TextBlock>(pagina).Any(t => t.Text == "raposa na neve"));

        // O card da geração leva o desenho para a área de trabalho.
        string enviado = null;
        galeria.SendToWorkspaceRequested += caminho => enviado = caminho;
        // The only button whose parameter is a generation item is the card's button that sends the
        // drawing to the workspace.
        var usar = Partes<Button>(pagina).Single(b => b.CommandParameter is RecraftGenerationItem);
        usar.Command!.Execute(usar.CommandParameter);
        // Exactly one item is in the history, and its local SVG path is the path the gallery sent.
        Assert.Equal(Assert.Single(galeria.Recraft.History).LocalSvgPath, enviado);
    }
}
