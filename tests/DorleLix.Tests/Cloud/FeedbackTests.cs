using System.Net.Http.Json;
using System.Reflection;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Feedback;
using Xunit;

namespace DorleLix.Tests.Cloud;

[Collection("Cloud")]
public class FeedbackTests
{
    [Fact]
    public async Task Signed_in_ticket_reaches_the_function_and_an_unknown_token_is_refused()
    {
        using var apolo = new StandIn("apolo");
        using var function = new StandIn("feedback", "--apolo", apolo.Url);
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        var token = (await new ApoloApiClient().LoginAsync("demo@example.com", "demo1234")).Token;

        // FeedbackFunctionService has no setting or injection point for its address: the test
        // points its own client at the stand-in before the first request.
        var service = new FeedbackFunctionService();
        var http = (HttpClient)typeof(FeedbackFunctionService).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        http.BaseAddress = new Uri(function.Url);

        var request = new FeedbackRequest(FeedbackKind.Bug, "Laser não liga", "Depois de conectar.",
            new FeedbackContext("1.0.0", "galvo", "Linux", new FeedbackMachine("G1", null, FeedbackConnection.Usb)));
        var refused = await Assert.ThrowsAsync<FeedbackException>(() => service.SubmitAsync(request, token + "x"));
        Assert.Equal(FeedbackFailure.Unauthorized, refused.Failure);

        var result = await service.SubmitAsync(request, token);
        var received = await new HttpClient().GetFromJsonAsync<System.Text.Json.Nodes.JsonObject>(result.WebUrl);
        Assert.Equal("bug", (string)received["type"]);
        Assert.Equal("Laser não liga", (string)received["summary"]);
        Assert.Equal("usb", (string)received["context"]["machine"]["connection"]);
    }
}
