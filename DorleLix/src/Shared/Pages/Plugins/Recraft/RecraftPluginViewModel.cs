/*
 * A popup view model that keeps an API token, sends text prompts through the API client to
 * generate vector images, and keeps a newest-first history of the SVG files it saves to disk. On
 * connect the token is protected and saved into user settings. On disconnect it is cleared. The
 * constructor restores it, so a saved token reconnects without user input. Generation runs through
 * a reactive command whose executing state drives IsBusy and whose exceptions become ErrorMessage.
 * History items go to the host through events rather than being acted on here.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Services.Plugins;
using DorleLix.Modules.Shared.Services.Plugins.Recraft;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Common;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Plugins.Recraft;

/// <summary>One finished generation: the prompt and the cached local SVG.</summary>
public class RecraftGenerationItem
{
    public required string Prompt { get; init; }
    public required string LocalSvgPath { get; init; }
    /// <summary>
    /// GenerateAsync never sets this, so it holds the local time at which the item was constructed.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.Now;
}

public class RecraftPluginViewModel : ViewModelBase
{
    /// <summary>
    /// Passed to both Protect and Unprotect, so the two calls must use the same value; it also
    /// names the temp subfolder for saved SVGs.
    /// </summary>
    private const string TokenPurpose = "Recraft";
    private const string TokenPageUrl = "https://app.recraft.ai/profile/api";

    private readonly RecraftApiClient _api;
    /// <summary>
    /// Plain token kept only in memory. It is null or empty while disconnected, and GenerateAsync
    /// checks that before calling the API.
    /// </summary>
    private string? _currentToken;
    private readonly ObservableAsPropertyHelper<bool> _isBusy;

    [Reactive] public bool IsConnected { get; private set; }
    [Reactive] public string ConnectedTokenHint { get; private set; } = string.Empty;
    [Reactive] public string TokenInput { get; set; } = string.Empty;

    [Reactive] public string Prompt { get; set; } = string.Empty;

    [Reactive] public string ErrorMessage { get; private set; } = string.Empty;

    [Reactive] public bool ShowWorkspaceButton { get; set; }

    /// <summary>True when the plugin popup is open.</summary>
    [Reactive] public bool IsOpen { get; set; }

    public bool IsBusy => _isBusy.Value;
    public ObservableCollection<RecraftGenerationItem> History { get; } = [];
    [Reactive] public bool HasHistory { get; private set; }

    /// <summary>Raised with the local SVG path when the user sends an SVG to the workspace.</summary>
    public event Action<string>? SendToWorkspaceRequested;

    /// <summary>Raised with the local SVG path when the user inserts an SVG into the document.</summary>
    public event Action<string>? InsertIntoDocumentRequested;

    public ReactiveCommand<Unit, Unit> ConnectCommand { get; }
    public ReactiveCommand<Unit, Unit> DisconnectCommand { get; }
    public ReactiveCommand<Unit, Unit> GenerateCommand { get; }
    public ReactiveCommand<RecraftGenerationItem, Unit> SendToWorkspaceCommand { get; }
    public ReactiveCommand<RecraftGenerationItem, Unit> InsertIntoDocumentCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenTokenPageCommand { get; }
    public ReactiveCommand<Unit, Unit> ClosePopupCommand { get; }

    public RecraftPluginViewModel(RecraftApiClient api)
    {
        _api = api;

        // Connect is enabled only while TokenInput has a non-whitespace character.
        ConnectCommand = ReactiveCommand.Create(
            Connect,
            this.WhenAnyValue(x => x.TokenInput).Select(t => !string.IsNullOrWhiteSpace(t)));
        DisconnectCommand = ReactiveCommand.Create(Disconnect);
        // Enabled only when connected with a non-blank prompt; ReactiveCommand also reports it as
        // unable to execute while a run is in progress, which blocks overlapping generations.
        GenerateCommand = ReactiveCommand.CreateFromTask(
            GenerateAsync,
            this.WhenAnyValue(x => x.Prompt, x => x.IsConnected,
                (prompt, connected) => connected && !string.IsNullOrWhiteSpace(prompt)));
        SendToWorkspaceCommand = ReactiveCommand.Create<RecraftGenerationItem>(
            item => SendToWorkspaceRequested?.Invoke(item.LocalSvgPath));
        InsertIntoDocumentCommand = ReactiveCommand.Create<RecraftGenerationItem>(
            item => InsertIntoDocumentRequested?.Invoke(item.LocalSvgPath));
        OpenTokenPageCommand = ReactiveCommand.Create(OpenTokenPage);
        ClosePopupCommand = ReactiveCommand.Create(Close);

        // IsBusy follows IsExecuting, so it is true from the start of GenerateAsync until it
        // completes or throws.
        _isBusy = GenerateCommand.IsExecuting.ToProperty(this, x => x.IsBusy);
        // Failures from the API call or the disk write are routed here and shown as text instead
        // of surfacing as unhandled command errors.
        GenerateCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = FriendlyMessage(ex));

        // Restoring sets IsConnected, which enables GenerateCommand when a prompt is present.
        RestoreToken();
        ShowWorkspaceButton = Globals.UserSettings.PluginsSettings.Recraft.ShowWorkspaceButton;
        this.WhenAnyValue(x => x.ShowWorkspaceButton)
            .Skip(1)
            .Subscribe(show =>
            {
                Globals.UserSettings.PluginsSettings.Recraft.ShowWorkspaceButton = show;
                SettingsManager.Instance.Save(Globals.UserSettings);
            });
    }

    public void Open()
    {
        // Opening clears any error left from an earlier session of the popup.
        ErrorMessage = string.Empty;
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    /// <summary>Lets a view report a failure it hit while inserting into the document.</summary>
    public void ReportInsertFailure(string message) => ErrorMessage = message;

    private void Connect()
    {
        var token = TokenInput.Trim();
        // The command's guard already rejects blank input; this check covers direct calls.
        if (string.IsNullOrWhiteSpace(token)) return;
        ErrorMessage = string.Empty;

        // Only the protected blob is persisted; the plain token lives in _currentToken.
        Globals.UserSettings.PluginsSettings.Recraft.ProtectedApiTokenBlob =
            ProtectedTokenStore.Protect(token, TokenPurpose);
        SettingsManager.Instance.Save(Globals.UserSettings);

        // Clearing the input also disables ConnectCommand through its can-execute observable.
        TokenInput = string.Empty;
        ApplyConnected(token);
    }

    private void Disconnect()
    {
        Globals.UserSettings.PluginsSettings.Recraft.ProtectedApiTokenBlob = string.Empty;
        SettingsManager.Instance.Save(Globals.UserSettings);

        _currentToken = null;
        IsConnected = false;
        ConnectedTokenHint = string.Empty;
        ErrorMessage = string.Empty;
        // Historico nao depende do token, mantido de proposito.
    }

    private void RestoreToken()
    {
        var token = ProtectedTokenStore.Unprotect(
            Globals.UserSettings.PluginsSettings.Recraft.ProtectedApiTokenBlob,
            TokenPurpose);
        // Nothing changes when the stored blob yields a blank token, so the view model starts
        // disconnected.
        if (!string.IsNullOrWhiteSpace(token))
        {
            ApplyConnected(token);
        }
    }

    private void ApplyConnected(string token)
    {
        _currentToken = token;
        // Only the last four characters are shown. For example, "abc12345" gives "•••• 2345", and
        // a token of four characters or fewer shows bullets only, so it is never displayed whole.
        IsConnected = true;
        // Mostramos so o final do token: o suficiente pro usuario saber qual esta conectado.
        ConnectedTokenHint = token.Length <= 4 ? "••••" : "•••• " + token[^4..];
    }

    private async Task GenerateAsync()
    {
        ErrorMessage = string.Empty;
        // Reports missing-token state as a message rather than an exception.
        if (string.IsNullOrWhiteSpace(_currentToken))
        {
            ErrorMessage = "Conecte sua conta Recraft antes de gerar.";
            return;
        }

        // The trimmed prompt is used both in the request and in the history entry.
        var prompt = Prompt.Trim();
        var svgBytes = await _api.GenerateVectorAsync(prompt, _currentToken);
        // If the API call or the write throws, nothing is added to History.
        var localPath = SaveToDisk(svgBytes);

        // Inserting at index 0 keeps the newest first; HasHistory only ever becomes true because
        // nothing here removes items.
        History.Insert(0, new RecraftGenerationItem { Prompt = prompt, LocalSvgPath = localPath });
        HasHistory = true;
    }

    /// <summary>Grava o SVG baixado no diretorio temp do app, pra exibir/enviar/inserir depois.</summary>
    private static string SaveToDisk(byte[] svgBytes)
    {
        var dir = Path.Combine(CaminhosDiretorios.BaseTemp, "Plugins", TokenPurpose);
        Directory.CreateDirectory(dir);
        // The GUID in "N" format is 32 hex digits without hyphens, so each generation gets its own
        // file and none overwrite another.
        var filePath = Path.Combine(dir, $"recraft-{Guid.NewGuid():N}.svg");
        File.WriteAllBytes(filePath, svgBytes);
        return filePath;
    }

    private static void OpenTokenPage()
    {
        try
        {
            // UseShellExecute is needed so the URL is opened by the system's default handler
            // rather than run as an executable.
            Process.Start(new ProcessStartInfo(TokenPageUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Sem navegador disponivel: ignoramos o erro.
        }
    }

    /// <summary>
    /// Only API exceptions show their own message; any other exception gets the generic retry text.
    /// </summary>
    private static string FriendlyMessage(Exception ex) => ex switch
    {
        RecraftApiException => ex.Message,
        _ => "Erro inesperado ao falar com a Recraft. Tente novamente.",
    };
}
