using System.Net.Http.Json;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using DorleLix.Modules.Shared.Components.Feedback;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Feedback;
using Xunit;

namespace DorleLix.Tests.Cloud;

[Collection("Cloud")]
public class FeedbackTests
{
    /// <summary>What AccountFeedbackAccount hands the form from the session (that class also
    /// needs the account view model).</summary>
    private sealed class SessionAccount(AccountSession session) : IFeedbackAccount
    {
        public Task<string> GetTokenAsync() => session.GetAccessTokenAsync();
        public Task<string> RenewTokenAsync(string rejectedToken) => session.RenewAfterUnauthorizedAsync(rejectedToken);
        public void RequestLogin() => throw new InvalidOperationException("login requested");
        public IObservable<Unit> SignedIn => Observable.Never<Unit>();
    }

    private sealed class FixedContext : IFeedbackContextProvider
    {
        public FeedbackContext Capture() => new("1.0.0", "galvo", "Linux", new FeedbackMachine("G1", null, FeedbackConnection.Usb));
    }

    [Fact]
    public async Task Signed_in_ticket_reaches_the_function_after_one_renewal_on_a_401()
    {
        using var apolo = new StandIn("apolo");
        using var function = new StandIn("feedback", "--apolo", apolo.Url);
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        var session = new AccountSession(new ApoloApiClient(), new MemoryStore());
        await session.LoginAsync("demo@example.com", "demo1234");
        // Renewed on another device: the server no longer takes the token this session holds.
        await new ApoloApiClient().RefreshAsync(session.Current.RefreshToken);

        // FeedbackFunctionService has no setting or injection point for its address: the test
        // points the service's own client at the stand-in before the first request.
        var service = new FeedbackFunctionService();
        var http = (HttpClient)typeof(FeedbackFunctionService).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        http.BaseAddress = new Uri(function.Url);

        var form = new FeedbackViewModel(service, new FixedContext(), new SessionAccount(session));
        form.Open();
        form.Summary = "Laser não liga";
        form.Description = "Depois de conectar.";
        await form.SubmitAsync();

        Assert.True(form.IsSuccess, form.ErrorMessage);
        var received = await new HttpClient().GetFromJsonAsync<JsonObject>(form.IssueUrl);
        Assert.Equal("bug", (string)received["type"]);
        Assert.Equal("Laser não liga", (string)received["summary"]);
        Assert.Equal("usb", (string)received["context"]["machine"]["connection"]);
    }
}
