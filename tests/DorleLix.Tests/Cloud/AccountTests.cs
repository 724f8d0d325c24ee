/*
 * Tests account sign-in against the apolo service at _apolo.Url, started for each test with one
 * registered user. The constructor sets the base-URL variable before the client is created. Each
 * test makes sessions over one in-memory store, so a later AccountSession or AccountViewModel on
 * that store acts as the next app start. The tests cover refused and accepted logins, the login
 * wall, restore and renewal near expiry, password reset, profile refresh, logout and a session
 * ended on the server.
 */
using System.Net;
using System.Reactive.Linq;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services.Account;
using Xunit;

namespace DorleLix.Tests.Cloud;

[Collection("Cloud")]
public class AccountTests : IDisposable
{
    private readonly StandIn _apolo = new("apolo", "--user", "ana@example.com:s3nha:Ana");
    private readonly ApoloApiClient _api;
    private readonly MemoryStore _store = new();

    public AccountTests()
    {
        // The variable is set before the client is created, which is what points the client at the
        // service.
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, _apolo.Url);
        _api = new ApoloApiClient();
    }

    public void Dispose() => _apolo.Dispose();

    [Fact]
    public async Task Wrong_password_is_refused_and_the_right_one_signs_in_without_features()
    {
        var session = new AccountSession(_api, _store);

        var wrong = await Assert.ThrowsAsync<ApoloApiException>(() => session.LoginAsync("ana@example.com", "errada"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("E-mail ou senha incorretos.", wrong.Message);
        // A refused login leaves no session behind.
        Assert.Equal(SessionState.NoSession, session.State);

        Assert.Equal("Ana", (await session.LoginAsync("ana@example.com", "s3nha")).Name);
        Assert.Equal(SessionState.Active, session.State);
        // The user has no features, so the token yields the shared FeatureSet.Empty instance
        // itself.
        Assert.Same(FeatureSet.Empty, FeatureSet.FromToken(session.Current.Token));
    }

    [Fact]
    public async Task Login_wall_holds_until_sign_in_is_skipped_on_the_next_start_and_returns_on_logout()
    {
        var account = new AccountViewModel(new AccountSession(_api, _store), _api);
        Assert.True(account.LoginRequired);
        // While login is required, closing the modal leaves it open.
        await account.CloseModalCommand.Execute();
        Assert.True(account.IsModalOpen);

        account.Email = "ana@example.com";
        account.Password = "errada";
        await Assert.ThrowsAsync<ApoloApiException>(async () => await account.LoginCommand.Execute());
        Assert.Equal(("E-mail ou senha incorretos.", true), (account.ErrorMessage, account.LoginRequired));
        account.Password = "s3nha";
        await account.LoginCommand.Execute();
        await account.CloseModalCommand.Execute();
        Assert.Equal((true, false, "Ana"), (account.IsLoggedIn, account.IsModalOpen, account.UserName));

        // A new view model over the same store finds the saved session, so it starts signed in and
        // no login is required.
        var nextStart = new AccountViewModel(new AccountSession(_api, _store), _api);
        Assert.Equal((true, false), (nextStart.IsLoggedIn, nextStart.LoginRequired));
        await nextStart.RefreshProfileCommand.Execute();
        Assert.Equal(("", "ana@example.com"), (nextStart.ErrorMessage, nextStart.UserEmail));

        await nextStart.LogoutCommand.Execute();
        Assert.Equal((false, true, true), (nextStart.IsLoggedIn, nextStart.LoginRequired, nextStart.IsModalOpen));
    }

    [Fact]
    public async Task Session_comes_back_on_the_next_start_and_renews_near_expiry()
    {
        var now = DateTime.UtcNow;
        await new AccountSession(_api, _store, () => now).LoginAsync("ana@example.com", "s3nha");

        var next = new AccountSession(_api, _store, () => now);
        Assert.NotNull(next.Restore());
        Assert.Equal(SessionRenewal.Fresh, (await next.StartAsync()).Outcome);

        string old = next.Current.Token;
        // The clock is moved 880 s forward (900 − 20). The test expects the token to be near
        // enough to expiry that it gets renewed, after which the old token is refused.
        now += TimeSpan.FromSeconds(900 - 20);
        string renewed = await next.GetAccessTokenAsync();
        Assert.NotEqual(old, renewed);
        Assert.Equal("Ana", (await _api.GetMeAsync(renewed)).Name);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApoloApiException>(() => _api.GetMeAsync(old))).StatusCode);
    }

    [Fact]
    public async Task Password_reset_profile_refresh_logout_and_a_session_ended_by_the_server()
    {
        Assert.StartsWith("Se o e-mail", await _api.RequestPasswordResetAsync("ana@example.com"));

        var session = new AccountSession(_api, _store);
        await session.LoginAsync("ana@example.com", "s3nha");
        // With force: true the session renews even though its token is still fresh.
        Assert.Equal(SessionRenewal.Renewed, (await session.RenewAsync(force: true)).Outcome);
        Assert.Equal("ana@example.com", session.LastUser.Email);

        string refresh = session.Current.RefreshToken;
        await session.LogoutAsync();
        Assert.Null(session.Current);
        // Logout empties the store and the old refresh token is refused by the server.
        Assert.Equal(SessionFileStatus.None, _store.Read().Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<ApoloApiException>(() => _api.RefreshAsync(refresh))).StatusCode);

        // Signed out on the server (another device): the next renewal ends the session here.
        await session.LoginAsync("ana@example.com", "s3nha");
        // Revoking the refresh token directly on the server makes the next forced renewal end the
        // local session with ServerRejected.
        await _api.LogoutAsync(session.Current.RefreshToken);
        Assert.Equal(SessionRenewal.Ended, (await session.RenewAsync(force: true)).Outcome);
        Assert.Equal(SessionEndReason.ServerRejected, session.LastEndReason);
    }
}
