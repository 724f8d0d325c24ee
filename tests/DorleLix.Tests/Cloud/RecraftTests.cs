using DorleLix.Modules.Shared.Services.Plugins.Recraft;
using Xunit;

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

        var svg = System.Text.Encoding.UTF8.GetString(await client.GenerateVectorAsync("raposa na neve", "tok-1"));
        Assert.StartsWith("<svg", svg);
        Assert.Contains("raposa na neve", svg);

        var error = await Assert.ThrowsAsync<RecraftApiException>(() => client.GenerateVectorAsync("raposa", "outro"));
        Assert.StartsWith("Token da Recraft inválido", error.Message);
    }
}
