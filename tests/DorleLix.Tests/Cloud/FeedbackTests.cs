/*
 * Drives the feedback form end to end against a local "feedback" host and the local "apolo"
 * account host it is pointed at, both started by StandIn. The session logs in, and a second client
 * then spends its refresh token, so the access token the session holds is refused. SessionAccount
 * routes the form's token requests and renewals to that session, and FixedContext supplies the app
 * and machine details. The test reads back at the issue link what the host received and checks the
 * clipboard copy. A shell script named xdg-open, put first on PATH, records the URLs the open-link
 * commands hand to the system.
 */
using System.Net.Http.Json;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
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
        /// <summary>
        /// The form hands back the token the server refused, and the session renews from it; the
        /// test name expects exactly one such renewal after the 401.
        /// </summary>
        public Task<string> RenewTokenAsync(string rejectedToken) => session.RenewAfterUnauthorizedAsync(rejectedToken);
        /// <summary>
        /// Throws so that any login prompt fails the test, because renewal alone must recover the
        /// already signed-in session.
        /// </summary>
        public void RequestLogin() => throw new InvalidOperationException("login requested");
        /// <summary>
        /// Never emits, since no sign-in happens during this test.
        /// </summary>
        public IObservable<Unit> SignedIn => Observable.Never<Unit>();
    }

    private sealed class FixedContext : IFeedbackContextProvider
    {
        /// <summary>
        /// Always returns the same context with a USB connection, which is why the received
        /// ticket's context.machine.connection must read "usb".
        /// </summary>
        public FeedbackContext Capture() => new("1.0.0", "galvo", "Linux", new FeedbackMachine("G1", null, FeedbackConnection.Usb));
    }

    [AvaloniaFact]
    public async Task Signed_in_ticket_reaches_the_function_after_one_renewal_on_a_401_and_its_link_is_copied_and_opened()
    {
        using var apolo = new StandIn("apolo");
        using var function = new StandIn("feedback", "--apolo", apolo.Url);
        // The account client reads its base address from this process-wide variable, so it is set
        // before any ApoloApiClient call; the Cloud collection keeps other tests from overwriting
        // it meanwhile.
        Environment.SetEnvironmentVariable(ApoloApiClient.BaseUrlVariable, apolo.Url);
        var session = new AccountSession(new ApoloApiClient(), new MemoryStore());
        await session.LoginAsync("demo@example.com", "demo1234");
        // Renewed on another device: the server no longer takes the token this session holds.
        await new ApoloApiClient().RefreshAsync(session.Current.RefreshToken);

        // Set only after login and before the feedback service is built, for the same process-wide
        // reason.
        Environment.SetEnvironmentVariable(FeedbackFunctionService.BaseUrlVariable, function.Url);

        var form = new FeedbackViewModel(new FeedbackFunctionService(), new FixedContext(), new SessionAccount(session));
        var window = new Window { Content = new FeedbackModalView { DataContext = form } };
        // The window is shown so the view has a top level whose clipboard the copy command writes
        // and window.Clipboard reads back.
        window.Show();
        form.Open();
        form.Summary = "Laser não liga";
        form.Description = "Depois de conectar.";
        await form.SubmitAsync();

        // The form's error message is the assertion text, so a failed submission reports why it
        // failed.
        Assert.True(form.IsSuccess, form.ErrorMessage);
        // The issue link answers with the ticket the host received, so its fields can be compared
        // with what was typed.
        var received = await new HttpClient().GetFromJsonAsync<JsonObject>(form.IssueUrl);
        Assert.Equal("bug", (string)received["type"]);
        Assert.Equal("Laser não liga", (string)received["summary"]);
        Assert.Equal("usb", (string)received["context"]["machine"]["connection"]);

        await form.CopyLinkCommand.Execute();
        Assert.True(form.IsLinkCopied);
        Assert.Equal(form.IssueUrl, await window.Clipboard!.GetTextAsync());

        // The system browser call: .NET hands a URL to the first xdg-open on the PATH.
        var bin = Directory.CreateTempSubdirectory("opener").FullName;
        // Each call appends its first argument as a line to "opened" in the same folder, giving
        // one line per URL opened.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {bin}/opened\n");
        // Mode rwxr-xr-x, so the script can be executed.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        string path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so this script is found before any real xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            await form.OpenIssueCommand.Execute();
            await form.OpenSupportCommand.Execute();
        }
        finally
        {
            // Restored in finally even if a command throws, because PATH is shared by the whole
            // test process.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The launched processes may finish after the commands return, so poll until both lines
        // are written.
        await Cartesian.CartesianPages.Until(() => File.Exists(Path.Combine(bin, "opened")) && File.ReadAllLines(Path.Combine(bin, "opened")).Length == 2);
        // Sorted with an ordinal comparer because the two launches can write in either order.
        Assert.Equal([form.IssueUrl, FeedbackViewModel.SupportUrl], File.ReadAllLines(Path.Combine(bin, "opened")).Order(StringComparer.Ordinal));
    }
}
