/*
 * Checks project download from the "projects" host, which the test starts with the address of the
 * "apolo" account host. ProjectImportService downloads with the AccountSession's token and renews
 * it once after a refusal. It then raises SvgImported with the saved file's path, or ImportFailed
 * when that handler fails. The second test builds the full projects page with its account, update
 * and feedback view models, logs in, activates the page, and posts an open-project message as if
 * it came from the page in the WebView2Host. Every test sets process-wide base-address variables,
 * so all of them belong to the Cloud collection.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.Feedback;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Components.WebBrowser;
using DorleLix.Modules.Shared.Pages.Projects;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Feedback;
using DorleLix.Modules.Shared.Services.Projects;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Services.Updates;
using DorleLix.Modules.Shared.Utils;
using Xunit;
using static DorleLix.Tests.Cartesian.CartesianPages;

namespace DorleLix.Tests.Cloud;

[Collection("Cloud")]
public class ProjectImportTests
{
    [Fact]
    public async Task Downloads_with_the_session_token_renewing_it_once_after_a_401()
    {
        using var apolo = new StandIn("apolo");
        using var projects = new StandIn("projects", "--apolo", apolo.Url);
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        Environment.SetEnvironmentVariable(ProjectImportService.BaseUrlVariable, projects.Url);
        var session = new AccountSession(new ApoloApiClient(), new MemoryStore());
        await session.LoginAsync("demo@example.com", "demo1234");
        // Keeps the token from before the renewal on another device, to show later that the
        // session replaced it.
        string rejected = session.Current.Token;

        // Renewed on another device: the server no longer takes the token this session holds.
        await new ApoloApiClient().RefreshAsync(session.Current.RefreshToken);

        var service = new ProjectImportService(session);
        // Project "142" is served by the host; the download succeeds only after the session renews
        // the refused token.
        Assert.True(await service.ImportAsync("142"));
        // The session now holds a different token, so the renewal happened inside ImportAsync.
        Assert.NotEqual(rejected, session.Current.Token);
        // A project id the host does not serve yields false rather than an exception.
        Assert.False(await service.ImportAsync("999"));
    }

    [AvaloniaFact]
    public async Task The_portal_page_posts_open_project_through_the_embedded_browser_and_the_app_imports_it()
    {
        using var apolo = new StandIn("apolo");
        using var projects = new StandIn("projects", "--apolo", apolo.Url);
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        Environment.SetEnvironmentVariable(ProjectImportService.BaseUrlVariable, projects.Url);
        var api = new ApoloApiClient();
        var session = new AccountSession(api, new MemoryStore());
        var account = new AccountViewModel(session, api) { Email = "demo@example.com", Password = "demo1234" };
        var import = new ProjectImportService(session);
        // Needed only because ProjectsViewModel takes an updates panel; both install callbacks do
        // nothing here.
        var updates = new UpdatesViewModel(new UpdateService(), new UpdateAttemptLog(Path.GetTempFileName()),
            () => Globals.UserSettings.AppSettings, (_, _) => { }, (_, _) => { }, "1.0.0", null, false);
        var feedback = new FeedbackViewModel(new FeedbackFunctionService(), new AppFeedbackContextProvider(new AppSession()),
            new AccountFeedbackAccount(account, session));
        var page = new ProjectsViewModel(account, session, import, feedback, updates);
        var view = new ProjectsView { DataContext = page };
        new Window { Content = view }.Show();
        // Found by the name given to it in the view's markup.
        var browser = view.FindControl<WebView2Host>("Navegador")!;
        string imported = null;
        import.SvgImported += path => Task.FromResult(imported = path);

        // Logging in through the account command gives the session a token before the page is
        // activated.
        await account.LoginCommand.Execute();
        // Activating the page navigates the embedded browser to page.Source and builds an
        // initialization script carrying the current token, both checked next.
        page.IsActive = true;
        Assert.Equal(page.Source, browser.CurrentUrl);
        Assert.Contains(session.Current.Token, browser.InitializationScript);

        // The project id arrives as a JSON number and the name contains a '/'.
        browser.PostWebMessageFromPage("""{"type":"open-project","projectId":142,"projectName":"Placa A/B"}""");
        await Until(() => imported != null);
        // The saved file name drops the '/' from "Placa A/B", giving "Placa AB.svg".
        Assert.EndsWith("Placa AB.svg", imported);
        Assert.StartsWith("<svg", File.ReadAllText(imported));
    }

    [AvaloniaFact]
    public async Task A_download_the_editor_cannot_open_is_reported_not_thrown()
    {
        using var apolo = new StandIn("apolo");
        using var projects = new StandIn("projects", "--apolo", apolo.Url);
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        Environment.SetEnvironmentVariable(ProjectImportService.BaseUrlVariable, projects.Url);
        var session = new AccountSession(new ApoloApiClient(), new MemoryStore());
        await session.LoginAsync("demo@example.com", "demo1234");
        var service = new ProjectImportService(session);
        string failed = null;
        // The handler fails as it would if the editor could not read the downloaded file.
        service.SvgImported += _ => Task.FromException(new InvalidDataException("arquivo corrompido"));
        service.ImportFailed += m => failed = m;
        // The download itself still reports success; the handler's failure comes afterward.
        Assert.True(await service.ImportAsync("142"));
        // ImportFailed is raised asynchronously, so poll for the message.
        await Until(() => failed != null);
        // The failure goes out through the event only and leaves no status message behind.
        Assert.Null(service.StatusMessage);
    }
}
