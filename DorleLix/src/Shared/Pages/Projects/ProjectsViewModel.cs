/*
 * Drives the page that hosts the web portal in an embedded browser and turns the portal's messages
 * into project imports. Reactive pipelines built in the constructor derive HasError and
 * IsBrowserVisible from the page's own error message and from the account, feedback and updates
 * dialogs. They also rebuild the handoff script and session key whenever the account token
 * changes. After start-up, a token that becomes empty raises SessionResetRequested.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.Feedback;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Projects;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Projects;

// Página de projetos: exibe o portal web e recebe os projetos abertos nele.
public class ProjectsViewModel : ViewModelBase
{
    private readonly AccountViewModel _account;
    private readonly ProjectImportService _projectImport;
    private readonly ObservableAsPropertyHelper<bool> _hasError;
    private readonly ObservableAsPropertyHelper<bool> _isBrowserVisible;

    /// <summary>
    /// Fires only on token changes after the first value, because Skip(1) drops the initial one, so
    /// starting signed out does not raise it.
    /// </summary>
    public event Action? SessionResetRequested;

    public string Source => "https://portal.priderio.com/";

    public string TrustedOrigin => "https://portal.priderio.com";

    [Reactive]
    public bool IsActive { get; set; }

    [Reactive]
    public string HandoffScript { get; private set; } = string.Empty;

    [Reactive]
    public string PortalSessionKey { get; private set; } = string.Empty;

    [Reactive]
    public string? ErrorMessage { get; private set; }

    public bool HasError => _hasError.Value;

    public bool IsBrowserVisible => _isBrowserVisible.Value;

    public ReactiveCommand<Unit, Unit> OpenInSystemBrowserCommand { get; }

    public ProjectsViewModel(
        AccountViewModel account,
        AccountSession session,
        ProjectImportService projectImport,
        FeedbackViewModel feedback,
        UpdatesViewModel updates)
    {
        _account = account;
        _projectImport = projectImport;

        // Ao ativar a página, garante um token de acesso atualizado
        this.WhenAnyValue(x => x.IsActive)
            .Where(active => active)
            .Subscribe(active => _ = session.GetAccessTokenAsync(default));

        // True for any non-null, non-empty message.
        _hasError = this.WhenAnyValue(x => x.ErrorMessage)
            .Select(message => !string.IsNullOrEmpty(message))
            .ToProperty(this, x => x.HasError);

        // O navegador fica oculto enquanto algum modal estiver aberto ou houver erro
        _isBrowserVisible = Observable.CombineLatest(
                _account.WhenAnyValue(x => x.IsModalOpen),
                feedback.WhenAnyValue(x => x.IsOpen),
                updates.WhenAnyValue(x => x.IsOpen),
                this.WhenAnyValue(x => x.ErrorMessage),
                (isAccountOpen, isFeedbackOpen, isUpdatesOpen, error) =>
                    !isAccountOpen && !isFeedbackOpen && !isUpdatesOpen && string.IsNullOrEmpty(error))
            .ToProperty(this, x => x.IsBrowserVisible);

        // Runs once with the current token and again on every change, so both values always follow
        // the latest token, an empty one after sign-out included.
        _account.WhenAnyValue(x => x.SessionToken)
            .Subscribe(token =>
            {
                HandoffScript = PortalSession.BuildHandoffScript(token, AppInfo.Version);
                PortalSessionKey = PortalSession.SessionKey(token);
            });

        // Saída da conta: pede para reiniciar a sessão do portal
        _account.WhenAnyValue(x => x.SessionToken)
            .Skip(1)
            .Where(string.IsNullOrEmpty)
            .Subscribe(_ => SessionResetRequested?.Invoke());

        OpenInSystemBrowserCommand = ReactiveCommand.Create(OpenInSystemBrowser);
    }

    public void ReportBrowserFailure(string message)
    {
        // This makes HasError true and hides the browser through the constructor's pipelines;
        // nothing in this class sets ErrorMessage back.
        ErrorMessage = message;
    }

    public void HandleWebMessage(string json)
    {
        var openProject = PortalWebMessage.ParseOpenProject(json);
        // A null result means the message is ignored.
        if (openProject is null)
        {
            return;
        }

        // The import is started without awaiting, so the handler returns at once and no task
        // failure surfaces here.
        _ = _projectImport.ImportAsync(openProject.ProjectId, null, openProject.ProjectName);
    }

    private void OpenInSystemBrowser()
    {
        try
        {
            // With UseShellExecute the operating system opens Source in its default browser; any
            // launch exception is caught and dropped, so the command completes either way.
            Process.Start(new ProcessStartInfo(Source) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}
