using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Projects;
using Xunit;

namespace DorleLix.Tests.Cloud;

[Collection("Cloud")]
public class ProjectImportTests
{
    /// <summary>The service's address is fixed in its code; its handler sends the requests to the stand-in.</summary>
    private sealed class ToStandIn(string url) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(new Uri(url), request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Downloads_with_the_session_token_renewing_it_once_after_a_401()
    {
        using var apolo = new StandIn("apolo");
        using var projects = new StandIn("projects", "--apolo", apolo.Url);
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        var session = new AccountSession(new ApoloApiClient(), new MemoryStore());
        await session.LoginAsync("demo@example.com", "demo1234");
        string rejected = session.Current.Token;

        // Renewed on another device: the server no longer takes the token this session holds.
        await new ApoloApiClient().RefreshAsync(session.Current.RefreshToken);

        var service = new ProjectImportService(session, new ToStandIn(projects.Url));
        Assert.True(await service.ImportAsync("142"));
        Assert.NotEqual(rejected, session.Current.Token);
        Assert.False(await service.ImportAsync("999"));
    }
}
