using DorleLix.Modules.Shared.Services.Feedback;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Components.Feedback;

// Coordena o formulario de feedback. O texto digitado vive aqui inteiro e so eh
// descartado depois de um envio confirmado pelo backend - fechar, recusar login ou
// falhar nunca apaga o que a pessoa escreveu.
/// <summary>
/// Estado e comportamento do formulario de feedback. O texto digitado vive aqui inteiro e
/// so eh descartado depois de um envio confirmado pelo backend; fechar, recusar login ou falhar nunca apaga o que
/// a pessoa escreveu.
/// </summary>
public class FeedbackViewModel : ViewModelBase
{
    /// <summary>
    /// Comprimento maximo do resumo, alinhado ao teto do backend.
    /// </summary>
    public const int SummaryMaxLength = 255;

    /// <summary>
    /// Pagina de suporte / informacoes, aberta pelo link do formulario.
    /// </summary>
    public const string SupportUrl = "https://support.example/suporte/";

    private readonly IFeedbackService _service;
    private readonly IFeedbackContextProvider _contextProvider;
    private readonly IFeedbackAccount _account;

    private string _summary;
    private string _description;

    private readonly ObservableAsPropertyHelper<bool> _isBug;
    private readonly ObservableAsPropertyHelper<bool> _isFeature;
    private readonly ObservableAsPropertyHelper<bool> _canSubmit;
    private readonly ObservableAsPropertyHelper<string> _title;
    private readonly ObservableAsPropertyHelper<string> _summaryWatermark;
    private readonly ObservableAsPropertyHelper<string> _descriptionLabel;
    private readonly ObservableAsPropertyHelper<string> _descriptionWatermark;
    private readonly ObservableAsPropertyHelper<string> _summaryCounter;
    private readonly ObservableAsPropertyHelper<bool> _hasError;

    /// <summary>
    /// Abre a janela (unica) do formulario.
    /// </summary>
    [Reactive]
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Tipo selecionado: falha ou sugestao.
    /// </summary>
    [Reactive]
    public FeedbackKind Kind { get; private set; }

    /// <summary>
    /// Envio em andamento: bloqueia reenvio enquanto espera o backend.
    /// </summary>
    [Reactive]
    public bool IsSending { get; private set; }

    /// <summary>
    /// Sucesso mostrado so depois da resposta do backend.
    /// </summary>
    [Reactive]
    public bool IsSuccess { get; private set; }

    /// <summary>
    /// Chave da issue criada, exibida na confirmacao.
    /// </summary>
    [Reactive]
    public string IssueKey { get; private set; }

    /// <summary>
    /// Link web da issue criada para a pessoa acompanhar. Vem do backend ja montado - o desktop nunca fabrica URL.
    /// </summary>
    [Reactive]
    public string IssueUrl { get; private set; }

    /// <summary>
    /// Verdadeiro apos copiar o link, para virar "Copiado!".
    /// </summary>
    [Reactive]
    public bool IsLinkCopied { get; private set; }

    /// <summary>
    /// Mensagem de erro amigavel, em portugues, exibida com o texto preservado.
    /// </summary>
    [Reactive]
    public string ErrorMessage { get; private set; }

    /// <summary>
    /// Erro do campo resumo (rejeicao tipada do backend, ex.: teto de tamanho).
    /// </summary>
    [Reactive]
    public bool HasSummaryError { get; private set; }

    /// <summary>
    /// Erro do campo descricao.
    /// </summary>
    [Reactive]
    public bool HasDescriptionError { get; private set; }

    /// <summary>
    /// Contexto anexado ao envio; capturado de novo a cada vez que o formulario abre.
    /// </summary>
    [Reactive]
    public FeedbackContext Context { get; private set; }

    /// <summary>
    /// Escreve texto na area de transferencia; fornecido pela View.
    /// </summary>
    public Func<string, System.Threading.Tasks.Task> ClipboardWriter { get; set; }

    // O texto digitado vive inteiro aqui: descartado so depois de envio confirmado.
    /// <summary>
    /// Resumo da solicitacao: uma frase que introduz o assunto.
    /// </summary>
    public string Summary
    {
        get => _summary;
        // Every assignment is truncated, including a paste. A 300-character paste keeps the first
        // 255 characters and the counter shows "255/255".
        set => this.RaiseAndSetIfChanged(ref _summary, Truncate(value, SummaryMaxLength));
    }

    /// <summary>
    /// Descricao guiada pelo tipo: reproducao quando falha, uso real quando sugestao.
    /// </summary>
    public string Description
    {
        get => _description;
        // Null becomes an empty string so that the Trim call in SubmitAsync and the CanSubmit
        // check never see null.
        set => this.RaiseAndSetIfChanged(ref _description, value ?? string.Empty);
    }

    /// <summary>
    /// Atalho reativo para o layout (toggle bug/feature).
    /// </summary>
    public bool IsBug => _isBug.Value;
    /// <summary>
    /// Atalho reativo para o layout (toggle bug/feature).
    /// </summary>
    public bool IsFeature => _isFeature.Value;

    /// <summary>
    /// Habilita o envio: resumo e descricao preenchidos, sem envio em andamento.
    /// </summary>
    public bool CanSubmit => _canSubmit.Value;

    /// <summary>
    /// Titulo da janela conforme o tipo.
    /// </summary>
    public string Title => _title.Value;

    /// <summary>
    /// Marca d'agua do resumo conforme o tipo.
    /// </summary>
    public string SummaryWatermark => _summaryWatermark.Value;

    /// <summary>
    /// Rotulo da descricao conforme o tipo.
    /// </summary>
    public string DescriptionLabel => _descriptionLabel.Value;

    /// <summary>
    /// Marca d'agua da descricao conforme o tipo.
    /// </summary>
    public string DescriptionWatermark => _descriptionWatermark.Value;

    /// <summary>
    /// Contador do resumo, ex.: "23/255".
    /// </summary>
    public string SummaryCounter => _summaryCounter.Value;

    /// <summary>
    /// Verdadeiro quando existe mensagem de erro para exibir.
    /// </summary>
    public bool HasError => _hasError.Value;

    /// <summary>
    /// Comando de abertura do formulario.
    /// </summary>
    public ReactiveCommand<Unit, Unit> OpenCommand { get; }

    /// <summary>
    /// Comando de fechamento; nunca apaga o texto digitado.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>
    /// Comando de troca do tipo (bug/feature).
    /// </summary>
    public ReactiveCommand<FeedbackKind, Unit> SelectKindCommand { get; }

    /// <summary>
    /// Comando de envio ao backend.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SubmitCommand { get; }

    /// <summary>
    /// Copia o link da issue recem-criada para a area de transferencia.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CopyLinkCommand { get; }

    /// <summary>
    /// Abre a issue recem-criada no navegador padrao do dispositivo.
    /// </summary>
    public ReactiveCommand<Unit, Unit> OpenIssueCommand { get; }

    /// <summary>
    /// Abre outro formulario sem fechar a janela.
    /// </summary>
    public ReactiveCommand<Unit, Unit> NewFeedbackCommand { get; }

    /// <summary>
    /// Abre a pagina de suporte no navegador.
    /// </summary>
    public ReactiveCommand<Unit, Unit> OpenSupportCommand { get; }

    /// <summary>
    /// Cria o formulario com seus colaboradores injetados; os compostos reativos ja nascem prontos.
    /// </summary>
    public FeedbackViewModel(
        IFeedbackService service,
        IFeedbackContextProvider contextProvider,
        IFeedbackAccount account)
    {
        // Valores iniciais seguros; Open() captura o contexto real a cada abertura.
        _summary = string.Empty;
        _description = string.Empty;
        IssueKey = string.Empty;
        IssueUrl = string.Empty;
        ErrorMessage = string.Empty;
        // This empty context is used only until the first Open replaces it.
        Context = new FeedbackContext(string.Empty, null, string.Empty, null);

        _service = service;
        _contextProvider = contextProvider;
        _account = account;

        _isBug = this.WhenAnyValue(x => x.Kind)
            .Select(kind => kind == FeedbackKind.Bug)
            .ToProperty(this, x => x.IsBug);

        _isFeature = this.WhenAnyValue(x => x.Kind)
            .Select(kind => kind == FeedbackKind.Feature)
            .ToProperty(this, x => x.IsFeature);

        _title = this.WhenAnyValue(x => x.Kind)
            .Select(kind => kind == FeedbackKind.Bug ? "Informe um problema" : "Sugira uma nova função")
            .ToProperty(this, x => x.Title);

        _summaryWatermark = this.WhenAnyValue(x => x.Kind)
            .Select(kind => kind == FeedbackKind.Bug
                ? "Resuma o problema em uma linha"
                : "Resuma sua ideia em uma linha")
            .ToProperty(this, x => x.SummaryWatermark);

        _descriptionLabel = this.WhenAnyValue(x => x.Kind)
            .Select(kind => kind == FeedbackKind.Bug
                ? "Como ele pode ser replicado?"
                : "Por que precisamos implementá-la?")
            .ToProperty(this, x => x.DescriptionLabel);

        _descriptionWatermark = this.WhenAnyValue(x => x.Kind)
            .Select(kind => kind == FeedbackKind.Bug
                ? "Como reproduzir o problema (passo a passo), o que você esperava que acontecesse, o que aconteceu, e se acontece sempre ou de vez em quando."
                : "O que você gostaria de fazer no TelraVik, por que isso é importante no seu dia a dia, e como você resolve isso hoje.")
            .ToProperty(this, x => x.DescriptionWatermark);

        // Summary is never null, because its setter turns null into an empty string. "Crash on
        // save" shows "13/255".
        _summaryCounter = this.WhenAnyValue(x => x.Summary)
            .Select(text => $"{text.Length}/{SummaryMaxLength}")
            .ToProperty(this, x => x.SummaryCounter);

        _hasError = this.WhenAnyValue(x => x.ErrorMessage)
            .Select(message => !string.IsNullOrEmpty(message))
            .ToProperty(this, x => x.HasError);

        // Whitespace-only text counts as empty here, which matches the Trim check in SubmitAsync.
        // Being enabled therefore means the guard there will pass.
        _canSubmit = this.WhenAnyValue(
                x => x.Summary,
                x => x.Description,
                x => x.IsSending,
                (summary, description, sending) =>
                    !sending && !string.IsNullOrWhiteSpace(summary) && !string.IsNullOrWhiteSpace(description))
            .ToProperty(this, x => x.CanSubmit);

        OpenCommand = ReactiveCommand.Create(Open);
        CloseCommand = ReactiveCommand.Create(Close);
        SelectKindCommand = ReactiveCommand.Create<FeedbackKind>(SelectKind);
        // The command's can-execute follows CanSubmit, so the button is disabled while a send is
        // pending.
        SubmitCommand = ReactiveCommand.CreateFromTask(SubmitAsync, this.WhenAnyValue(x => x.CanSubmit));
        CopyLinkCommand = ReactiveCommand.CreateFromTask(CopyLinkAsync);
        OpenIssueCommand = ReactiveCommand.Create(OpenIssue);
        NewFeedbackCommand = ReactiveCommand.Create(BackToForm);
        OpenSupportCommand = ReactiveCommand.Create(OpenSupport);

        // Login concluido com a janela aberta: o aviso de sessao some na hora. O rascunho segue
        // intacto - fechar a janela nunca apaga o que foi escrito.
        _account.SignedIn.Subscribe(_ =>
        {
            if (IsOpen)
            {
                ClearError();
            }
        });
    }

    /// <summary>
    /// Abre o formulario, capturando o contexto a cada abertura. O texto digitado segue intacto.
    /// </summary>
    public void Open()
    {
        // The context is captured again on every open. Summary and Description are not reset here.
        Context = _contextProvider.Capture();
        ClearError();
        IsSuccess = false;
        IsLinkCopied = false;
        IsOpen = true;
    }

    /// <summary>
    /// Fecha o formulario. Nao pode nunca apagar o texto digitado.
    /// </summary>
    public void Close()
    {
        // Closing is refused while a send is pending, so the window cannot close before the
        // outcome is known.
        if (IsSending)
        {
            // Nao fecha no meio do envio: evita o reenvio cego da duplicata.
            return;
        }

        IsOpen = false;
    }

    /// <summary>
    /// Troca o tipo (bug/feature) e limpa qualquer erro.
    /// </summary>
    /// <param name="kind">Tipo escolhido pela pessoa.</param>
    public void SelectKind(FeedbackKind kind)
    {
        // Choosing the kind that is already active returns early and keeps any current error on
        // screen.
        if (Kind == kind)
        {
            return;
        }

        Kind = kind;
        ClearError();
    }

    /// <summary>
    /// Envia o feedback ao backend com o token de sessao atual. So confirma sucesso e descarta o texto
    /// depois da resposta; em falha preserva tudo e mostra uma mensagem amigavel.
    /// </summary>
    public async Task SubmitAsync()
    {
        // SubmitAsync is public, so this guard blocks overlapping sends even when it is not called
        // through SubmitCommand.
        if (IsSending)
        {
            return;
        }

        // Only the trimmed copy is sent. The Summary and Description properties keep the untrimmed
        // text until success.
        string summary = Summary.Trim();
        string description = Description.Trim();
        if (summary.Length == 0 || description.Length == 0)
        {
            return;
        }

        // The old error is cleared before sending so that a stale message does not sit beside a
        // new result.
        ClearError();
        IsSending = true;

        try
        {
            // A null or blank token asks for sign-in without calling the service.
            string? token = await _account.GetTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                RequireLogin("Entre na sua conta Due para enviar - seu texto continua aqui.");
                return;
            }

            // The request is built once from the trimmed text and the context captured at open, so
            // the retry after renewal sends exactly the same content.
            FeedbackRequest request = new FeedbackRequest(Kind, summary, description, Context);

            FeedbackResult result;
            try
            {
                result = await _service.SubmitAsync(request, token);
            }
            catch (FeedbackException ex) when (ex.Failure == FeedbackFailure.Unauthorized)
            {
                // 401 transitorio: renova e reenvia UMA vez - o texto segue preservado em toda falha.
                string? renewed = await _account.RenewTokenAsync(token);
                // A blank renewed token rethrows the original 401. The outer catch then shows its
                // message and asks for sign-in, so the request is never sent a third time.
                if (string.IsNullOrWhiteSpace(renewed))
                {
                    throw;
                }
                result = await _service.SubmitAsync(request, renewed);
            }

            // The link shown comes straight from the result and is stored as received.
            IssueKey = result.IssueKey;
            IssueUrl = result.WebUrl;
            IsLinkCopied = false;
            IsSuccess = true;

            // The text is cleared only here, after the backend returned a result. Any exception
            // above skips these lines and leaves the draft intact. The setters turn the counter
            // into "0/255", which disables CanSubmit.
            Summary = string.Empty;
            Description = string.Empty;
            return;
        }
        catch (FeedbackException ex)
        {
            Apply(ex);
            return;
        }
        catch (Exception)
        {
            ErrorMessage = "Erro inesperado ao enviar. Tente novamente - seu texto continua aqui.";
            return;
        }
        finally
        {
            // This runs on every exit, including the early return after RequireLogin, so the form
            // never stays locked in the sending state.
            IsSending = false;
        }
    }

    /// <summary>
    /// Volta ao formulario limpo apos sucesso, sem fechar a janela.
    /// </summary>
    public void BackToForm()
    {
        // Summary and Description are not touched here, because the successful send already
        // cleared them. IssueKey and IssueUrl keep their last values.
        IsSuccess = false;
        IsLinkCopied = false;
        ClearError();
    }

    // Traduz uma rejeicao tipada do backend na mensagem que a pessoa le, marcando o campo errado.
    // Quando a sessao expirou (401), tambem dispara o pedido de login, com o texto da pessoa intacto.
    private void Apply(FeedbackException ex)
    {
        // The exception message is shown to the person as given.
        ErrorMessage = ex.Message;

        // The field flags change only for Rejected. For other failures they stay false, as the
        // ClearError call before sending left them.
        if (ex.Failure == FeedbackFailure.Validation)
        {
            // The field name is compared case-insensitively, so "Summary" and "summary" both mark
            // the summary field.
            HasSummaryError = string.Equals(ex.Field, "summary", StringComparison.OrdinalIgnoreCase);
            HasDescriptionError = string.Equals(ex.Field, "description", StringComparison.OrdinalIgnoreCase);
        }

        if (ex.Failure == FeedbackFailure.Unauthorized)
        {
            _account.RequestLogin();
        }
    }

    // Sessao ausente ou expirada: mensagem amigavel e o pedido de reentrada na conta; o formulario
    // mantem o texto da pessoa intacto para reenviar.
    private void RequireLogin(string message)
    {
        ErrorMessage = message;
        _account.RequestLogin();
    }

    // Colado intacto na area de transferencia - nunca se transcreve a URL.
    private async Task CopyLinkAsync()
    {
        // Nothing is copied before there is a link, or if the view never set ClipboardWriter.
        if (string.IsNullOrWhiteSpace(IssueUrl) || ClipboardWriter is null)
        {
            return;
        }

        try
        {
            await ClipboardWriter(IssueUrl);
            // This is set only after the write completes. A failed write leaves it false.
            IsLinkCopied = true;
        }
        catch (Exception)
        {
            // Falha silenciosa: a pessoa segue com o botao habilitado para tentar de novo.
        }
    }

    // Abre so o link recebido do backend, e so em esquema web: UriKind.Absolute aceita qualquer
    // esquema, entao o filtro http(s) blinda a fronteira de confianca.
    private void OpenIssue()
    {
        // An empty or relative value fails here, so nothing opens before a successful submit.
        if (!Uri.TryCreate(IssueUrl, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        // UriKind.Absolute also accepts schemes such as file, so only http and https are opened.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        try
        {
            // UseShellExecute must be true on .NET 8 for a URL to open in the default browser
            // instead of being started as a program.
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Navegador indisponivel nao deve derrubar o formulario.
        }
    }

    // Abre a pagina de suporte no navegador.
    private void OpenSupport()
    {
        try
        {
            Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Navegador indisponivel nao deve derrubar o formulario.
        }
    }

    private void ClearError()
    {
        // Clearing the message also sets HasError to false through its derived property.
        ErrorMessage = string.Empty;
        HasSummaryError = false;
        HasDescriptionError = false;
    }

    private static string Truncate(string value, int maxLength)
    {
        // Null and empty both become an empty string, so Summary is never null.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // For example, a 256-character value keeps characters 0 through 254.
        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }
}
