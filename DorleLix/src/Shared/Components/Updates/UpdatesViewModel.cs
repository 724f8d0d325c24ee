using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Services.Updates;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Common;
using static DorleLix.Modules.Shared.Utils.SettingsManager;
using DorleLix.Modules.Shared.ViewModels;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.Updates;

public class UpdatesViewModel : ViewModelBase, IDisposable
{
    #region Nested

    internal static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);

    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// This calls the callback at once on the reporting thread. Unlike Progress&lt;T&gt;, it posts
    /// nothing to a captured context, so ReportProgress does its own hop to the UI thread.
    /// </summary>
    private sealed class InlineProgress : IProgress<double>
    {
        private readonly Action<double> _report;

        public InlineProgress(Action<double> report) => _report = report;

        public void Report(double value) => _report(value);
    }

    #endregion

    #region Fields

    private readonly IUpdateService _service;
    private readonly UpdateAttemptLog _attempts;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string, string> _installNow;
    private readonly Action<string, string> _installOnExit;
    private readonly Func<IObservable<long>> _ticks;
    private readonly bool _automaticAllowed;

    // O canal vencendo a escolha do usuário, vindo da variável de ambiente
    // (QA/suporte).
    private readonly string? _channelOverride;

    // O canal escolhível "de tela" (dev); além dele, a chave de funcionalidade
    // destrava o Beta.
    private readonly bool _channelSelectableAlways;
    private readonly IDisposable? _betaFeatureSubscription;

    private readonly CancellationTokenSource _lifetime = new();
    private IDisposable? _schedule;

    private UpdateManifest? _manifest;
    private UpdatePackage? _package;
    private string? _installerPath;
    /// <summary>
    /// -1 keeps the first 0% report from being taken as a repeat.
    /// </summary>
    private int _lastReportedPercent = -1;

    // Re-entrancy: no check while one is running or while the package is downloading.
    private bool _working;

    // So the operator is told about a version once, not on every check that still finds it.
    private string? _noticedAvailable;
    private string? _noticedReady;

    private readonly ObservableAsPropertyHelper<bool> _canChangeChannel;

    #endregion

    #region Events

    /// <summary>A new version is there. Subscribed by the shell, which shows a toast.</summary>
    public event Action<UpdateNotice>? NoticeRequested;

    #endregion

    #region Constructors

    /// <param name="service">What finds and fetches updates.</param>
    /// <param name="attempts">Where an outcome is found or left for the next time.</param>
    /// <param name="settings">The live settings. A function, because a swap of the whole
    /// settings object must be followed rather than captured.</param>
    /// <param name="installNow">Install the given installer and close.</param>
    /// <param name="installOnExit">Ask to install the given installer when the app next
    /// closes.</param>
    /// <param name="currentVersion">The version in the title bar; passed in, not read from
    /// the assembly, so a test does not depend on a build number.</param>
    /// <param name="ticks">When to re-check. A timer by default; a test passes its own
    /// observable so the check is under its control and not the clock's.</param>
    /// <param name="automaticAllowed">Whether the application should check on its own at
    /// all. The user's preference is only half of it.</param>
    /// <param name="channelOverride">Canal vindo de fora (variável de ambiente), se houver.</param>
    /// <param name="channelSelectable">Se o menu de canal aparece de cara. Falso em produção:
    /// o Beta é destravado pela chave de funcionalidade, não por este parâmetro.</param>
    /// <param name="betaAllowed">Estado da chave "Atualização - Beta" do dia. Quando muda,
    /// o canal efetivo pode mudar (liga agora; desliga volta para Estável). Nulo em testes.</param>
    internal UpdatesViewModel(IUpdateService service, UpdateAttemptLog attempts, Func<AppSettings> settings, Action<string, string> installNow,
        Action<string, string> installOnExit, string currentVersion, Func<IObservable<long>>? ticks, bool automaticAllowed,
        string? channelOverride = null, bool channelSelectable = false, IObservable<bool>? betaAllowed = null)
    {
        _service = service;
        _attempts = attempts;
        _settings = settings;
        _installNow = installNow;
        _installOnExit = installOnExit;
        // The default first checks 15 seconds after Start, then every 6 hours.
        _ticks = ticks ?? (() => Observable.Timer(StartupDelay, CheckInterval));
        _automaticAllowed = automaticAllowed;

        // Higienizado como os demais pontos de entrada, pois este é o caminho da
        // variável de ambiente (suporte/QA).
        _channelOverride = string.IsNullOrWhiteSpace(channelOverride) ? null : UpdateConfig.NormalizeChannel(channelOverride);

        _channelSelectableAlways = channelSelectable;
        CanChooseChannel = channelSelectable; // inicial; revogado pelo monitor de agora em diante
        CurrentVersion = currentVersion;

        PopupDialogViewModel installConfirmationDialog = new()
        {
            Title = "Instalar atualização",
            Icon = PackIconLucideKind.CircleQuestionMark,
            Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
        };

        InstallConfirmationDialog = installConfirmationDialog;

        List<UpdateChannelOption> channelOptions =
        [
            new UpdateChannelOption("stable", "Estável"),
            new UpdateChannelOption("beta", "Beta (versões de teste)")
        ];

        string? custom = _channelOverride;

        // Um canal fora de `stable`/`beta`, vindo da variável de ambiente (QA/suporte).
        if (custom is not null && channelOptions.All(o => o.Value != custom))
        {
            channelOptions.Add(new UpdateChannelOption(custom, custom));
        }

        ChannelOptions = channelOptions;
        IObservable<UpdateState> state = this.WhenAnyValue(x => x.State);

        // Se pode escolher canal, não está instalando ao fechar, e nada está em andamento;
        // o subscrito libera o botão quando a atualização termina.
        _canChangeChannel = this.WhenAnyValue(x => x.State, x => x.IsInstallScheduledOnExit, x => x.CanChooseChannel,
                (UpdateState s, bool onExit, bool canChoose) => canChoose && _channelOverride is null && !onExit && s is not (UpdateState.Checking or UpdateState.Downloading))
            .ToProperty(this, x => x.CanChangeChannel);

        _isConfigured = state.Select(s => s != UpdateState.NotConfigured).ToProperty(this, x => x.IsConfigured);

        _isChecking = state.Select(s => s == UpdateState.Checking).ToProperty(this, x => x.IsChecking);

        _isDownloading = state.Select(s => s == UpdateState.Downloading).ToProperty(this, x => x.IsDownloading);

        _isReady = state.Select(s => s == UpdateState.Ready).ToProperty(this, x => x.IsReady);

        _hasError = this.WhenAnyValue(x => x.ErrorMessage).Select(m => !string.IsNullOrEmpty(m)).ToProperty(this, x => x.HasError);

        _hasNotes = this.WhenAnyValue(x => x.Notes).Select(n => !string.IsNullOrWhiteSpace(n)).ToProperty(this, x => x.HasNotes);

        _hasLastAttemptNotice = this.WhenAnyValue(x => x.LastAttemptNotice).Select(n => !string.IsNullOrEmpty(n))
            .ToProperty(this, x => x.HasLastAttemptNotice);

        // Failed is included so a download that failed can be retried while the update is still
        // known.
        _canDownload = this.WhenAnyValue(x => x.State, x => x.IsUpdateAvailable, (UpdateState s, bool available) => available && s is UpdateState.Available or UpdateState.Failed)
            .ToProperty(this, x => x.CanDownload);

        // Installing is offered only while the machine is idle, and it turns off again as soon as
        // it is busy.
        _canInstall = this.WhenAnyValue(x => x.State, x => x.IsMachineBusy, (UpdateState s, bool busy) => s == UpdateState.Ready && !busy).ToProperty(this, x => x.CanInstall);

        _statusText = this.WhenAnyValue(x => x.State, x => x.AvailableVersion, x => x.DownloadPercent, x => x.ErrorMessage, x => x.IsInstallScheduledOnExit,
                (UpdateState s, string version, int percent, string error, bool onExit) => Describe(s, version, percent, error, onExit)).ToProperty(this, x => x.StatusText);

        _indicatorText = this.WhenAnyValue(x => x.State, x => x.DownloadPercent, x => x.IsInstallScheduledOnExit, (UpdateState s, int percent, bool onExit) => s switch
        {
            UpdateState.Downloading => $"Baixando {percent}%",
            UpdateState.Ready => onExit ? "Instala ao fechar" : "Instalar atualização",
            _ => "Atualização disponível"
        }).ToProperty(this, x => x.IndicatorText);

        OpenCommand = ReactiveCommand.Create(() => { IsOpen = true; });
        CloseCommand = ReactiveCommand.Create(() => { IsOpen = false; });

        CheckNowCommand = ReactiveCommand.CreateFromTask(() => CheckAsync(userInitiated: true),
            state.Select(s => s is not (UpdateState.NotConfigured or UpdateState.Checking or UpdateState.Downloading)));

        DownloadCommand = ReactiveCommand.CreateFromTask(DownloadAsync, this.WhenAnyValue(x => x.CanDownload));
        InstallNowCommand = ReactiveCommand.CreateFromTask(InstallNowAsync, this.WhenAnyValue(x => x.CanInstall));
        // Enabled once per Ready. After the request it stays off until the installer is dropped.
        InstallOnExitCommand = ReactiveCommand.Create(InstallOnExit, this.WhenAnyValue(x => x.State, x => x.IsInstallScheduledOnExit, (UpdateState s, bool onExit) => s == UpdateState.Ready && !onExit));

        // The event reports only changes, so the current value is read once here.
        IsMachineBusy = MachineActivity.IsBusy;
        MachineActivity.BusyChanged += OnMachineBusyChanged;

        // Pertence ao fechamento deste ViewModel: sem isso, trocar de estação acumularia
        // assinaturas mortas no monitor estático da chave.
        if (betaAllowed is not null)
        {
            // The handler sets bound properties, so it is moved to the UI thread.
            _betaFeatureSubscription = betaAllowed.ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnBetaFeatureChanged);
        }
    }

    #endregion

    #region Properties

    /// <summary>O que está gravado nas configurações. Separado de a checagem automática
    /// ser permitida.</summary>
    public bool AutoCheckEnabled
    {
        get => _settings().VerificarAtualizacoesAutomaticamente;
        set
        {
            // An unchanged value returns early, with no save and no reschedule.
            if (_settings().VerificarAtualizacoesAutomaticamente == value)
            {
                return;
            }

            _settings().VerificarAtualizacoesAutomaticamente = value;
            SettingsAutoSave.Request();

            this.RaisePropertyChanged(nameof(AutoCheckEnabled));
            Reschedule();
        }
    }

    [Reactive] public UpdateState State { get; private set; }

    [Reactive] public bool IsOpen { get; private set; }

    [Reactive] public bool IsUpdateAvailable { get; private set; }

    [Reactive] public string AvailableVersion { get; private set; } = string.Empty;

    [Reactive] public string Notes { get; private set; } = string.Empty;

    [Reactive] public string DownloadSizeText { get; private set; } = string.Empty;

    [Reactive] public int DownloadPercent { get; private set; }

    [Reactive] public string ErrorMessage { get; private set; } = string.Empty;

    [Reactive] public string LastAttemptNotice { get; private set; } = string.Empty;

    [Reactive] public string LastCheckedText { get; private set; } = string.Empty;

    [Reactive] public bool IsMachineBusy { get; private set; }

    [Reactive] public bool IsInstallScheduledOnExit { get; private set; }

    public string CurrentVersion { get; }

    /// <summary>Se o menu de canal aparece. Beta é um benefício de acesso: em estação comum
    /// não aparece; a chave de funcionalidade do dia o destrava (e o trava de volta no fim).</summary>
    [Reactive] public bool CanChooseChannel { get; private set; }

    public bool IsChannelFromEnvironment => _channelOverride is not null;

    /// <summary>Os canais oferecidos: os dois de sempre, mais o da variável de ambiente.</summary>
    public IReadOnlyList<UpdateChannelOption> ChannelOptions { get; }

    /// <summary>Qual canal está valendo de fato (o fixo aparece também no texto de apoio).</summary>
    public string EffectiveChannel => _channelOverride is null && !CanChooseChannel
        ? UpdateConfig.NormalizeChannel(null)
        : UpdateConfig.ResolveChannel(_settings().CanalAtualizacao, _channelOverride);

    public string ChannelHint => IsChannelFromEnvironment
        ? $"Definido pela variável DORLELIX_UPDATE_CHANNEL (\"{_channelOverride}\"), que vence esta escolha."
        : "O canal Beta recebe as versões novas antes, para teste, e elas podem ter defeitos. Ao voltar para o Estável, a versão beta instalada continua até sair uma versão estável mais nova que ela.";

    /// <summary>A opção correspondente ao canal de fato: é ela que a tela marca.</summary>
    public UpdateChannelOption? SelectedChannel
    {
        get => ChannelOptions.FirstOrDefault(o => o.Value == EffectiveChannel);
        set
        {
            // Raised even when the choice is refused, so the bound selector snaps back to the
            // effective option.
            if (value is null || !CanChangeChannel || value.Value == EffectiveChannel)
            {
                this.RaisePropertyChanged(nameof(SelectedChannel));
                return;
            }

            _settings().CanalAtualizacao = value.Value;
            SettingsAutoSave.Request();

            this.RaisePropertyChanged(nameof(SelectedChannel));
            this.RaisePropertyChanged(nameof(EffectiveChannel));

            // Cleared before the check, so nothing from the old channel can be downloaded or
            // installed.
            ForgetAvailable();

            if (State == UpdateState.NotConfigured)
            {
                return;
            }

            // Nada foi averiguado para este canal ainda: volta ao ponto de partida e
            // pergunta agora, para o usuário não ter de clicar em "Verificar" só para o
            // Beta aparecer.
            State = UpdateState.Idle;

            _ = CheckAsync(userInitiated: true);
        }
    }

    /// <summary>Pergunta, antes de qualquer instalação, se o usuário realmente quer.</summary>
    public PopupDialogViewModel InstallConfirmationDialog { get; }

    public string StatusText => _statusText.Value;

    public bool CanChangeChannel => _canChangeChannel.Value;

    /// <summary>The two or three words on the button in the title bar, so the operator sees
    /// what it will do before it does it.</summary>
    public string IndicatorText => _indicatorText.Value;

    public bool IsChecking => _isChecking.Value;

    public bool IsDownloading => _isDownloading.Value;

    public bool IsReady => _isReady.Value;

    public bool CanDownload => _canDownload.Value;

    public bool CanInstall => _canInstall.Value;

    public bool HasError => _hasError.Value;

    public bool HasNotes => _hasNotes.Value;

    public bool HasLastAttemptNotice => _hasLastAttemptNotice.Value;

    public bool IsConfigured => _isConfigured.Value;

    public ReactiveCommand<Unit, Unit> OpenCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public ReactiveCommand<Unit, Unit> CheckNowCommand { get; }

    public ReactiveCommand<Unit, Unit> DownloadCommand { get; }

    public ReactiveCommand<Unit, Unit> InstallNowCommand { get; }

    public ReactiveCommand<Unit, Unit> InstallOnExitCommand { get; }

    #endregion

    #region Methods

    private readonly ObservableAsPropertyHelper<string> _statusText;

    private readonly ObservableAsPropertyHelper<string> _indicatorText;

    private readonly ObservableAsPropertyHelper<bool> _isChecking;

    private readonly ObservableAsPropertyHelper<bool> _isDownloading;

    private readonly ObservableAsPropertyHelper<bool> _isReady;

    private readonly ObservableAsPropertyHelper<bool> _canDownload;

    private readonly ObservableAsPropertyHelper<bool> _canInstall;

    private readonly ObservableAsPropertyHelper<bool> _hasError;

    private readonly ObservableAsPropertyHelper<bool> _hasNotes;

    private readonly ObservableAsPropertyHelper<bool> _hasLastAttemptNotice;

    private readonly ObservableAsPropertyHelper<bool> _isConfigured;

    private void OnBetaFeatureChanged(bool allowed)
    {
        // When the menu is always selectable, revoking the feature key never locks it.
        bool canChoose = _channelSelectableAlways || allowed;

        if (CanChooseChannel == canChoose)
        {
            return;
        }

        // Read before CanChooseChannel changes, because EffectiveChannel depends on it.
        string before = EffectiveChannel;

        CanChooseChannel = canChoose;
        this.RaisePropertyChanged(nameof(EffectiveChannel));
        this.RaisePropertyChanged(nameof(SelectedChannel));

        // A re-check runs only when the effective channel really changed and nothing is checking,
        // downloading or waiting to install on close. Otherwise the current result stays.
        if (EffectiveChannel == before || IsInstallScheduledOnExit || State is UpdateState.NotConfigured or UpdateState.Checking or UpdateState.Downloading)
        {
            return;
        }

        ForgetAvailable();

        // Idle means no check had been done yet, so there is nothing to refresh for the new
        // channel.
        if (State == UpdateState.Idle)
        {
            return;
        }

        State = UpdateState.Idle;

        _ = CheckAsync(userInitiated: false);
    }

    public void Start()
    {
        // Runs before the configuration test, so the outcome of the last install is shown even
        // when updates are not configured.
        ApplyLastAttempt();

        if (!_service.IsConfigured)
        {
            State = UpdateState.NotConfigured;
            return;
        }

        Reschedule();
    }

    private void Reschedule()
    {
        // The old subscription is disposed first so that two timers never run together. Turning
        // the option back on restarts from StartupDelay.
        _schedule?.Dispose();
        _schedule = null;

        if (!_automaticAllowed || !AutoCheckEnabled || State == UpdateState.NotConfigured)
        {
            return;
        }

        // Each tick starts a check and does not wait for it. A tick during a running check or
        // download is dropped by the _working guard.
        _schedule = _ticks().ObserveOn(RxApp.MainThreadScheduler).Subscribe(tick => _ = CheckAsync(userInitiated: false));
    }

    private void ApplyLastAttempt()
    {
        UpdateAttempt? attempt = _attempts.Read();

        switch (UpdateAttemptLog.Evaluate(attempt, CurrentVersion))
        {
            default:
                return;

            case UpdateAttemptOutcome.Succeeded:
                // Cleared once the installed version is confirmed, so the notice is not shown
                // again on the next start.
                _attempts.Clear();
                LastAttemptNotice = string.Empty;
                return;

            case UpdateAttemptOutcome.NeedsAdmin:
                LastAttemptNotice = "Na última tentativa, o Windows não deu permissão de administrador para instalar. Peça a alguém com a senha de administrador deste computador para clicar em \"Instalar agora\".";
                return;

            case UpdateAttemptOutcome.Incomplete:
                LastAttemptNotice = $"A instalação da versão {attempt!.Version} não terminou." +
                    (string.IsNullOrEmpty(attempt.InstallerLog) ? string.Empty : $" Detalhes em: {attempt.InstallerLog}");
                return;

            case UpdateAttemptOutcome.LaunchFailed:
                // Trim drops the trailing space when the recorded error is empty.
                LastAttemptNotice = $"Não foi possível abrir o instalador da versão {attempt!.Version}. {attempt.Error}".Trim();
                return;
        }
    }

    public async Task CheckAsync(bool userInitiated)
    {
        // The flag is shared with DownloadAsync and is set before the first await. A timer tick or
        // click that arrives while a check or download is awaiting returns here.
        if (_working || State == UpdateState.NotConfigured)
        {
            return;
        }
        _working = true;

        // Captured before the switch to Checking. A cancelled check restores it, and the Available
        // and failure branches compare against it to keep an installer that is ready.
        UpdateState previous = State;
        ErrorMessage = string.Empty;
        State = UpdateState.Checking;

        try
        {
            UpdateCheckResult result = await _service.CheckAsync(EffectiveChannel, _lifetime.Token);
            LastCheckedText = $"Última verificação: {DateTime.Now.ToString("dd/MM/yyyy 'às' HH:mm", CultureInfo.InvariantCulture)}";

            switch (result.Status)
            {
                case UpdateCheckStatus.NotConfigured:
                    State = UpdateState.NotConfigured;
                    break;

                case UpdateCheckStatus.UpToDate:
                    ForgetAvailable();
                    State = UpdateState.UpToDate;
                    break;

                case UpdateCheckStatus.Available:
                    // O que já está pronto para instalar continua pronto se a checagem
                    // encontra a mesma versão do mesmo artefato.
                    if (previous == UpdateState.Ready && _manifest?.Version == result.Manifest!.Version && _package?.Sha256 == result.Package!.Sha256)
                    {
                        State = UpdateState.Ready;
                        break;
                    }

                    _manifest = result.Manifest;
                    _package = result.Package;
                    _installerPath = null;
                    IsInstallScheduledOnExit = false;

                    AvailableVersion = result.Manifest!.Version;
                    Notes = result.Manifest.Notes?.Trim() ?? string.Empty;
                    DownloadSizeText = FormatSize(result.Package!.Size);
                    IsUpdateAvailable = true;

                    // An installer already on disk for this manifest and package skips the
                    // download. The percent is set to 100 so the status text matches Ready.
                    string? downloaded = await _service.FindDownloadedAsync(_manifest, _package, _lifetime.Token);

                    if (downloaded is not null)
                    {
                        _installerPath = downloaded;
                        DownloadPercent = 100;
                        State = UpdateState.Ready;

                        // Only automatic checks raise a toast. A user who asked is already looking
                        // at the panel.
                        NotifyReady(toast: !userInitiated);
                    }
                    else
                    {
                        State = UpdateState.Available;
                        NotifyAvailable(toast: !userInitiated);
                    }
                    break;

                default:
                    // A falha de uma checagem automática, em segundo plano, não apaga o
                    // que já estava pronto: a próxima tentativa recupera, e trocar a tela
                    // para "Não foi possível verificar" sumiria com o "Instalar agora".
                    if (!userInitiated && previous == UpdateState.Ready)
                    {
                        State = UpdateState.Ready;
                        break;
                    }

                    ErrorMessage = result.Error ?? "Não foi possível verificar atualizações.";
                    State = UpdateState.Failed;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the lifetime token on Dispose, so the state goes back to
            // what it was rather than to Failed.
            State = previous;
        }
        catch (Exception e)
        {
            ErrorMessage = $"Erro inesperado ao verificar atualizações: {e.Message}";
            State = UpdateState.Failed;
        }
        finally
        {
            _working = false;
        }
    }

    public async Task DownloadAsync()
    {
        if (_working || _manifest is null || _package is null)
        {
            return;
        }
        _working = true;

        ErrorMessage = string.Empty;
        DownloadPercent = 0;
        // Reset together with the percent, so the repeat check in ReportProgress starts fresh for
        // this download.
        _lastReportedPercent = -1;
        State = UpdateState.Downloading;

        try
        {
            _installerPath = await _service.DownloadAsync(_manifest, _package, new InlineProgress(ReportProgress), _lifetime.Token);

            DownloadPercent = 100;
            State = UpdateState.Ready;

            // This asks for a toast even when the user started the download. NotifyReady still
            // drops it while the panel is open.
            NotifyReady(toast: true);
        }
        catch (UpdateException e)
        {
            ErrorMessage = e.Message;
            State = UpdateState.Failed;
        }
        catch (OperationCanceledException)
        {
            // A cancelled download keeps the manifest and package, so the state returns to
            // Available, where the download can be started again.
            State = UpdateState.Available;
        }
        catch (Exception e)
        {
            ErrorMessage = $"Erro inesperado ao baixar a atualização: {e.Message}";
            State = UpdateState.Failed;
        }
        finally
        {
            _working = false;
        }
    }

    /// <summary>Asks for confirmation, then installs and closes; whether it may still
    /// install is checked again after the answer.</summary>
    private async Task InstallNowAsync()
    {
        if (!CanInstall || _installerPath is null)
        {
            return;
        }

        InstallConfirmationDialog.Message = $"O TelraVik vai fechar para instalar a versão {AvailableVersion}" +
                                            " e abre de novo sozinho em seguida. " +
                                            "Os arquivos abertos são guardados e voltam do jeito que estão." +
                                            " O Windows vai pedir permissão de administrador. " +
                                            "Instalar agora?";

        // The dialog is awaited, so CanInstall and the path are checked again. While it is open,
        // the machine may turn busy, or a timed check may move the state away from Ready.
        if (await InstallConfirmationDialog.OpenAsync() != PopupDialogResult.Sim || !CanInstall || _installerPath is null)
        {
            return;
        }

        // The panel is closed before handing over, because the install closes the program.
        IsOpen = false;
        _installNow(_installerPath, AvailableVersion);
    }

    private void InstallOnExit()
    {
        if (State != UpdateState.Ready || _installerPath is null)
        {
            return;
        }

        // Handed over before the flag is set, so the screen claims an install on close only after
        // the request was made.
        _installOnExit(_installerPath, AvailableVersion);
        IsInstallScheduledOnExit = true;
    }

    private void NotifyAvailable(bool toast)
    {
        if (_noticedAvailable == AvailableVersion)
        {
            return;
        }
        // Recorded even when no toast is sent. A version first found by a user's check therefore
        // gets no toast from a later automatic check.
        _noticedAvailable = AvailableVersion;

        // An open panel already shows the news, so no toast is raised then.
        if (!toast || IsOpen)
        {
            return;
        }

        NoticeRequested?.Invoke(new UpdateNotice(
            "Nova versão disponível",
            $"A versão {AvailableVersion} do TelraVik está disponível ({DownloadSizeText}). Clique para ver as novidades e baixar."));
    }

    private void NotifyReady(bool toast)
    {
        if (_noticedReady == AvailableVersion)
        {
            return;
        }
        _noticedReady = AvailableVersion;
        // Marks Available as well. Once Ready has been announced, a later check that finds the
        // same version only Available raises no second notice.
        _noticedAvailable = AvailableVersion;

        if (!toast || IsOpen)
        {
            return;
        }

        NoticeRequested?.Invoke(new UpdateNotice(
            "Atualização pronta para instalar",
            $"A versão {AvailableVersion} foi baixada. Clique para instalar quando a máquina estiver parada."));
    }

    private void ForgetAvailable()
    {
        _manifest = null;
        _package = null;
        _installerPath = null;

        IsUpdateAvailable = false;
        IsInstallScheduledOnExit = false;
        AvailableVersion = string.Empty;
        Notes = string.Empty;
        DownloadSizeText = string.Empty;
    }

    /// <summary>Never reports back-to-back the same whole percentage, so the UI thread is
    /// scheduled at most once per percent.</summary>
    private void ReportProgress(double fraction)
    {
        // The cast truncates and the clamp keeps the value in 0..100. So 0.999 shows 99, an
        // overshoot of 1.02 shows 100, and a negative value shows 0.
        int percent = (int)Math.Clamp(fraction * 100, 0, 100);

        // The progress callback runs on the download's thread, so the swap is atomic. It returns
        // the previous percent, and only a change is sent to the UI thread: 0.4231 and then 0.4289
        // both give 42, and the second is dropped.
        if (Interlocked.Exchange(ref _lastReportedPercent, percent) == percent)
        {
            return;
        }

        _ = Scheduler.Schedule(RxApp.MainThreadScheduler, () => DownloadPercent = percent);
    }

    /// <summary>Machine activity may be reported from a thread that is not the UI thread,
    /// but a bound property must change on the UI thread -- and
    /// <see cref="ReactiveCommand{TExecute,TOut}"/> can and does disable the button as a
    /// result of the change.</summary>
    private void OnMachineBusyChanged(bool busy)
    {
        _ = Scheduler.Schedule(RxApp.MainThreadScheduler, () => IsMachineBusy = busy);
    }

    private static string Describe(UpdateState state, string version, int percent, string error, bool onExit) => state switch
    {
        UpdateState.NotConfigured => "A atualização automática ainda não está disponível nesta versão.",
        UpdateState.Checking => "Procurando atualizações…",
        UpdateState.UpToDate => "Você está na versão mais recente.",
        UpdateState.Available => $"Versão {version} disponível para baixar.",
        UpdateState.Downloading => $"Baixando a versão {version}… {percent}%",
        UpdateState.Ready => onExit ? $"A versão {version} será instalada quando o programa for fechado." : $"Versão {version} pronta para instalar.",
        UpdateState.Failed => string.IsNullOrEmpty(error) ? "Não foi possível verificar atualizações." : error,
        _ => "Nenhuma verificação feita ainda."
    };

    /// <summary>
    /// Binary units and pt-BR digits. 1610612736 bytes gives "1,5 GB", 157286400 gives "150 MB",
    /// and anything under half a MB, 0 included, shows "1 MB".
    /// </summary>
    internal static string FormatSize(long bytes) => bytes >= 1024L * 1024 * 1024
        ? (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " GB"
        : Math.Max(1, Math.Round(bytes / (1024.0 * 1024))).ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + " MB";

    public void Dispose()
    {
        // The static event is detached first so no late callback reaches a disposed instance. The
        // token is cancelled before it is disposed, so any awaited check or download ends through
        // its cancellation path.
        MachineActivity.BusyChanged -= OnMachineBusyChanged;

        _betaFeatureSubscription?.Dispose();
        _schedule?.Dispose();
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    #endregion
}
