/*
 * Shell view model for the galvo module. It holds one child view model per screen and switches
 * CurrentView between them by string tag, keeping the navigation header's selected tab in step.
 * The constructor wires the children together: connection status events update the machine status
 * properties on the UI thread, and child toast events are relayed through this class's own two
 * events. Settings toggles are pushed into the SVG workspace, G-code and 3D engraving activity are
 * combined into one busy flag for MachineActivity, and progress and import observables become
 * read-only properties. After construction, every screen change goes through NavigateToView, and
 * the camera tab is added or removed as the licence feature changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text.Json;
using System.IO;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using DorleLix.Modules.Galvo.Pages.Inkscape;
using DorleLix.Modules.Galvo.Pages.Gcode;
using DorleLix.Modules.Galvo.Pages.Connection;
using DorleLix.Modules.Galvo.Pages.Svg;
using DorleLix.Modules.Galvo.Pages.Engraving3D;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Galvo.Pages.Settings;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Tutorial;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Projects;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.Feedback;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Components.NavigationHeader;
using DorleLix.Modules.Shared.Components.Tutorial;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Camera;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Pages.Projects;
using IconPacks.Avalonia.Lucide;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo;

public class GalvoViewModel : ViewModelBase, IShellViewModel
{
    /// <summary>
    /// Raised both by this class (driver installer started) and when the connections, G-code,
    /// camera or materials children request a success toast.
    /// </summary>
    public event Action<string>? ToastRequested;
    public event Action<string>? WarningToastRequested;
    /// <summary>
    /// Raised only by OpenProjectSvg, after the project SVG has been loaded and the workspace view
    /// selected.
    /// </summary>
    public event Action? ActivationRequested;

    public NavigationHeaderViewModel NavigationHeader { get; }
    public AccountViewModel Account { get; }
    public FeedbackViewModel Feedback { get; }
    public UpdatesViewModel Updates { get; }
    public TutorialViewModel Tutorial { get; }

    /// <summary>
    /// Set to SvgViewModel in the constructor and afterwards only by NavigateToView.
    /// </summary>
    [Reactive] public object? CurrentView { get; set; }

    public RoutingState Router { get; } = new();

    public ReactiveCommand<Unit, Unit> GoToSvgView { get; }
    public ReactiveCommand<SvgModuleFacade, Unit> GoToGCodeView { get; }
    public ReactiveCommand<Unit, Unit> GoToConnectionsView { get; }
    public ReactiveCommand<Unit, Unit> GoToSettingsView { get; }
    public ReactiveCommand<Unit, Unit> GoToInkscapeView { get; }
    public ReactiveCommand<Unit, Unit> GoToCameraView { get; }
    public ReactiveCommand<Unit, Unit> GoToEngraving3DView { get; }
    public ReactiveCommand<Unit, Unit> GoToMaterialsView { get; }
    public ReactiveCommand<Unit, Unit> GoToProjectsView { get; }
    public ReactiveCommand<Unit, Unit> GoToPluginsView { get; }
    public ReactiveCommand<Unit, Unit> OpenTerminalCommand { get; }
    /// <summary>
    /// A single instance that SetCameraTabAvailable inserts into and removes from the header, so
    /// the same object returns each time the licence feature toggles.
    /// </summary>
    private readonly TabItemModel _cameraTab = new()
    {
        Header = "Câmera",
        Tag = "CameraView",
        Icon = PackIconLucideKind.Camera
    };

    public SvgViewModel SvgViewModel { get; }
    public GCodeViewModel GCodeViewModel { get; }
    public ConnectionsViewModel ConnectionsViewModel { get; }
    public CameraViewModel CameraViewModel { get; }
    public SettingsViewModel SettingsViewModel { get; }
    public InkscapeViewModel InkscapeViewModel { get; }
    public Engraving3DViewModel Engraving3DViewModel { get; }
    public MaterialsViewModel MaterialsViewModel { get; }
    public ProjectsViewModel ProjectsViewModel { get; }
    public PluginsViewModel PluginsViewModel { get; }
    public int Progress => _progress.Value;
    /// <summary>
    /// True only for progress strictly between 0 and 100. For example, 42 shows the bar, while 0
    /// and 100 both hide it.
    /// </summary>
    public bool ProgressBarVisible => _progressVisible.Value;
    public string ProgressMessage => _progressMessage.Value;
    public string ImportStatus => _importStatus.Value;
    /// <summary>
    /// These four status properties are written together, inside one UI-thread callback, by
    /// OnConnectionUiStatusChanged.
    /// </summary>
    [Reactive] public string CurrentMachine { get; set; } = "";
    [Reactive] public string MachineStatusTitle { get; set; } = MachineStatusDisplay.Uninitialized.Title;
    [Reactive] public string MachineStatusSubtitle { get; set; } = MachineStatusDisplay.Uninitialized.Subtitle;
    [Reactive] public MachineStatusType MachineStatusType { get; set; }

    public string AppVersion => AppInfo.Version;

    /// <summary>
    /// All four helpers are created at the end of the constructor, after the other wiring.
    /// </summary>
    private readonly ObservableAsPropertyHelper<int> _progress;
    private readonly ObservableAsPropertyHelper<bool> _progressVisible;
    private readonly ObservableAsPropertyHelper<string> _progressMessage;
    private readonly ObservableAsPropertyHelper<string> _importStatus;
    private readonly ProjectImportService _projectImport;

    public GalvoViewModel(NavigationHeaderViewModel navigationHeader, SvgViewModel svgViewModel, GCodeViewModel gcodeViewModel, Engraving3DViewModel engraving3DViewModel, ConnectionsViewModel connectionsViewModel, CameraViewModel cameraViewModel, SettingsViewModel settingsViewModel, InkscapeViewModel inkscapeViewModel, IProgressService progressService, Func<MachineType, MaterialsViewModel> materialsVmFactory, ProjectsViewModel projectsViewModel, PluginsViewModel pluginsViewModel, ProjectImportService projectImport, AccountViewModel account, FeedbackViewModel feedback, UpdatesViewModel updates, TutorialViewModel tutorial, IGalvoUsbDriverProbe driverProbe)
    {
        NavigationHeader = navigationHeader;
        Account = account;
        Feedback = feedback;
        Updates = updates;
        Tutorial = tutorial;
        ProjectsViewModel = projectsViewModel;
        PluginsViewModel = pluginsViewModel;
        _projectImport = projectImport;

        SvgViewModel = svgViewModel;
        GCodeViewModel = gcodeViewModel;
        // Gives the SVG view model a direct reference to the same G-code instance that this shell
        // exposes and navigates to.
        SvgViewModel.GCode = GCodeViewModel;
        ConnectionsViewModel = connectionsViewModel;
        CameraViewModel = cameraViewModel;
        SettingsViewModel = settingsViewModel;
        InkscapeViewModel = inkscapeViewModel;
        Engraving3DViewModel = engraving3DViewModel;
        // The factory is called with MachineType.Galvo, so the materials screen is built for this
        // machine type rather than injected directly.
        MaterialsViewModel = materialsVmFactory(MachineType.Galvo);
        // Both handlers run on the same event in subscription order: this class's status update is
        // queued first, then the G-code view model's handler runs.
        ConnectionsViewModel.ConnectionUiStatusChanged += OnConnectionUiStatusChanged;
        ConnectionsViewModel.ConnectionUiStatusChanged += GCodeViewModel.OnConnectionUiStatusChanged;
        // Only success toasts are relayed from connections; the other children also relay
        // warnings.
        ConnectionsViewModel.SuccessToastRequested += OnSuccessToastRequested;
        GCodeViewModel.ToastRequested += OnSuccessToastRequested;
        GCodeViewModel.WarningToastRequested += OnWarningToastRequested;
        CameraViewModel.ToastRequested += OnSuccessToastRequested;
        CameraViewModel.WarningToastRequested += OnWarningToastRequested;
        MaterialsViewModel.ToastRequested += OnSuccessToastRequested;
        MaterialsViewModel.WarningToastRequested += OnWarningToastRequested;

        // Configuração do visor espelha para o SVG imediatamente.
        SettingsViewModel.WhenAnyValue(x => x.IsObjectHighlightEnabled)
            .Subscribe(show => SvgViewModel.Workspace.ShowObjectHighlight = show);
        // Each subscription fires immediately with the current setting, so the workspace starts in
        // sync and then follows every change.
        SettingsViewModel.WhenAnyValue(x => x.IsShowAllObjectsOutlineEnabled)
            .Subscribe(show => SvgViewModel.Workspace.ShowAllObjectsOutline = show);
        SettingsViewModel.WhenAnyValue(x => x.IsShowAllObjectsFillEnabled)
            .Subscribe(show => SvgViewModel.Workspace.ShowAllObjectsFill = show);

        // Atividade pesada do laser (corte G-code ou gravação 3D).
        GCodeViewModel.WhenAnyValue(x => x.IsMachineCommandInProgress)
            .CombineLatest(
                Engraving3DViewModel.WhenAnyValue(x => x.IsRunning),
                (marking, engraving3D) => marking || engraving3D)
            .DistinctUntilChanged()
            .Subscribe(busy => MachineActivity.Report("galvo", busy));

        // Layer colours appear in both the SVG layer manager and the G-code view, so both must be
        // refreshed on each change.
        SettingsViewModel.LayerColorSettings.ColorsChanged += () =>
        {
            SvgViewModel.LayerManager.RefreshLayerColors();
            GCodeViewModel.RefreshLayerColors();
        };

        // Assigned directly rather than through NavigateToView, so neither the header selection
        // nor ProjectsViewModel.IsActive is touched at this point.
        CurrentView = SvgViewModel;

        // Tutorial guiado: navega pelas telas pela própria navegação da Galvo.
        Tutorial.Module = MachineType.Galvo;
        // NavigateToView does all its work before returning, so discarding the returned observable
        // still completes the navigation.
        Tutorial.Navigate = tag => NavigateToView(tag);
        // Each request re-reads state. "connection" uses the current status properties, "driver"
        // probes the USB driver on every call, and any other key yields null.
        Tutorial.StatusProvider = key => key switch
        {
            "connection" => TutorialStatusTexts.Connection(MachineStatusType, CurrentMachine),
            "driver" => TutorialStatusTexts.GalvoDriver(driverProbe.Probe()),
            _ => null
        };
        // Only "install-driver" has an effect. The launch is synchronous, so the task is already
        // completed and other keys return with nothing done.
        Tutorial.ActionHandler = key =>
        {
            if (key == "install-driver")
            {
                var result = GalvoDriverInstaller.Launch();
                if (result.Started)
                {
                    ToastRequested?.Invoke("Instalador do driver USB aberto.");
                }
                else
                {
                    // Uses the installer's own error text when it has one, and otherwise a fixed
                    // message.
                    WarningToastRequested?.Invoke(result.Error ?? "Não foi possível abrir o instalador do driver USB.");
                }
            }

            return Task.CompletedTask;
        };

        // Evaluated each time it is called, so the driver prompt stays hidden for exactly as long
        // as the tutorial is open.
        ConnectionsViewModel.DriverPrompt.IsSuppressed = () => Tutorial.IsOpen;

        // The camera tab is not in this initial list; SetCameraTabAvailable adds it once the
        // licence feature reports it.
        NavigationHeader.Tabs = new ObservableCollection<TabItemModel>
        {
            new TabItemModel { Header = "Área de Trabalho", Tag = "SvgView", Icon = PackIconLucideKind.LayoutDashboard },
            new TabItemModel { Header = "Execução", Tag = "GCodeView", Icon = PackIconLucideKind.Play },
            new TabItemModel { Header = "Gravação 3D", Tag = "Engraving3DView", Icon = PackIconLucideKind.Layers },
            new TabItemModel { Header = "Conexões", Tag = "ConnectionsView", Icon = PackIconLucideKind.Plug },
            new TabItemModel { Header = "Materiais", Tag = "MaterialsView", Icon = PackIconLucideKind.Book },
            new TabItemModel { Header = "Projetos", Tag = "ProjectsView", Icon = PackIconLucideKind.Folder },
            new TabItemModel { Header = "Plugins", Tag = "PluginsView", Icon = PackIconLucideKind.Puzzle },
            new TabItemModel { Header = "Configurações", Tag = "SettingsView", Icon = PackIconLucideKind.Settings }
        };
        NavigationHeader.TabSelectionChanged += OnNavigationTabChanged;

      // In ReactiveUI, a command's Execute is lazy, so each navigation only runs when its
      // execution observable is subscribed, as OnNavigationTabChanged does.
      GoToSvgView = ReactiveCommand.CreateFromObservable(() => NavigateToView("SvgView"));
      GoToEngraving3DView = ReactiveCommand.CreateFromObservable(() => NavigateToView("Engraving3DView"));
      GoToConnectionsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("ConnectionsView"));
      GoToCameraView = ReactiveCommand.CreateFromObservable(() => NavigateToView("CameraView"));
      GoToMaterialsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("MaterialsView"));
      GoToProjectsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("ProjectsView"));
      GoToPluginsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("PluginsView"));
      GoToSettingsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("SettingsView"));
      GoToInkscapeView = ReactiveCommand.CreateFromObservable(() => NavigateToView("InkscapeView"));

        // The command's lambda discards the facade argument and only switches the view.
        GoToGCodeView = ReactiveCommand.Create<SvgModuleFacade>(svg => NavigateToView("GCodeView"));

        // Câmera conforme a licença — a aba chega com o recurso.
        Account.WhenFeature("camera-galvo").ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SetCameraTabAvailable);


        // Runs OpenTerminalAsync, which changes the screen only when a terminal was opened for a
        // connected machine.
        OpenTerminalCommand = ReactiveCommand.CreateFromTask(OpenTerminalAsync);

        // Preparar para gerar: abre o SVG como prévia na tela de execução.
        SvgViewModel.FileListViewModel.OpenGCodeRequested = svg => OpenGCodeFromSvg(svg);
        // Test files from the materials screen open through OpenSvgTestFile, which does not add
        // them to the work session.
        MaterialsViewModel.OpenSvgTestRequested += OpenSvgTestFile;
        // Plug-ins: a imagem gerada entra como uma nova janela na tela de trabalho
        // e para em cima dela, pronta para o Gravar.
        PluginsViewModel.SendToWorkspaceRequested += OpenGeneratedSvg;
        // Inserido no documento: a tela é trocada para ele.
        PluginsViewModel.InsertedIntoDocument += () => NavigateToView("SvgView");
        // The handler returns a Task, so load failures surface to the import service through that
        // task rather than here.
        projectImport.SvgImported += OpenProjectSvg;
        projectImport.ImportFailed += OnWarningToastRequested;
        // SetStatus calls in the Open methods below write StatusMessage, which this property
        // mirrors for the view.
        _importStatus = projectImport
            .WhenAnyValue(x => x.StatusMessage)
            .ToProperty(this, vm => vm.ImportStatus);

        // Progress values may arrive off the UI thread, so they are moved to the main scheduler
        // before becoming a bindable property.
        _progress = progressService.Progress
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, vm => vm.Progress);

        // The visibility test runs before the thread switch, so only the resulting boolean is
        // marshalled to the main scheduler.
        _progressVisible = progressService.Progress
            .Select(p => p > 0 && p < 100)
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, vm => vm.ProgressBarVisible);

        // Shows "Trabalhando..." until the service emits its first message.
        _progressMessage = progressService.Message
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, vm => vm.ProgressMessage, "Trabalhando...");
    }

    /// <summary>
    /// May be called from a non-UI thread. Post queues the update and returns at once, so the
    /// properties change later, all in one UI callback.
    /// </summary>
    private void OnConnectionUiStatusChanged(string machineName, MachineStatusDisplay status)
    {
        Dispatcher.UIThread.Post(() =>
        {
            CurrentMachine = machineName;
            MachineStatusTitle = status.Title;
            MachineStatusSubtitle = status.Subtitle;
            MachineStatusType = status.Type;
        });
    }

    private void OnSuccessToastRequested(string message)
    {
        ToastRequested?.Invoke(message);
    }

    private void OnWarningToastRequested(string message)
    {
        WarningToastRequested?.Invoke(message);
    }

    private void OpenGCodeFromSvg(SvgModuleFacade svg)
    {
        // The preview is set before navigating, so the G-code screen already holds the SVG when it
        // becomes current.
        GCodeViewModel.SetSvgAsGcodePreview(svg);
        NavigateToView("GCodeView");
    }

    /// <summary>
    /// The status is cleared even when loading throws. A load that fails is shown as a warning and
    /// the view does not change; navigation happens only after a load that finishes.
    /// </summary>
    private async void OpenSvgTestFile(string filePath)
    {
        // Set before the await so the status shows while loading; the finally block clears it on
        // every path.
        _projectImport.SetStatus("Abrindo arquivo...");
        try
        {
            // Abre sem adicionar à sessão de trabalho.
            var svg = await UserSvgFiles.Instance.LoadSvgFileAsync(filePath, MachineType.Galvo, false);
            // Reached only when the load returned without throwing.
            SvgViewModel.SelectedSvg = svg;
        }
        catch (Exception ex)
        {
            OnWarningToastRequested($"Não foi possível abrir o arquivo de teste: {ex.Message}");
            return;
        }
        finally
        {
            _projectImport.SetStatus(null);
        }

        NavigateToView("SvgView");
    }

    // Arquivos de projeto e duplo clique no Explorador: entram na sessão de
    // trabalho como uma nova janela e para em cima dela, pronta para o Gravar.
    private async Task OpenProjectSvg(string filePath)
    {
        // No status message or catch here; an exception from the load ends the returned task
        // before any navigation or activation.
        var svg = await UserSvgFiles.Instance
            .LoadSvgFileAsync(filePath, MachineType.Galvo);
        SvgViewModel.SelectedSvg = svg;
        NavigateToView("SvgView");
        // Raised last, after the SVG is selected and the workspace is current.
        ActivationRequested?.Invoke();
    }

    // Imagem gerada por plug-in: entra na sessão de trabalho como uma nova
    // janela e para em cima dela, pronta para o Gravar.
    private async void OpenGeneratedSvg(string filePath)
    {
        // The finally block clears this status whether or not the load succeeds.
        _projectImport.SetStatus("Abrindo imagem gerada...");
        try
        {
            var svg = await UserSvgFiles.Instance
                .LoadSvgFileAsync(filePath, MachineType.Galvo);
            SvgViewModel.SelectedSvg = svg;
        }
        finally
        {
            _projectImport.SetStatus(null);
        }

        // Reached only after a load that returned normally; an exception leaves the current view
        // unchanged.
        NavigateToView("SvgView");
    }

    private async Task OpenTerminalAsync()
    {
        // When the call returns false, the method returns and the current screen stays as it is.
        var connected = await ConnectionsViewModel.OpenTerminalForConnectedMachineAsync();
        if (!connected) return;

        NavigateToView("ConnectionsView");
    }

    /// <summary>
    /// Routes header clicks through the commands, subscribing because Execute is lazy. Tags not
    /// listed here are ignored.
    /// </summary>
    private void OnNavigationTabChanged(object? sender, TabSelectionChangedEventArgs e)
    {
        switch (e.Tag)
        {
            case "SvgView":
                GoToSvgView.Execute().Subscribe();
                break;
            case "GCodeView":
                // The command's parameter is unused, so null! only satisfies the signature.
                GoToGCodeView.Execute(null!).Subscribe();
                break;
            case "Engraving3DView":
                GoToEngraving3DView.Execute().Subscribe();
                break;
            case "ConnectionsView":
                GoToConnectionsView.Execute().Subscribe();
                break;
            case "CameraView":
                GoToCameraView.Execute().Subscribe();
                break;
            case "MaterialsView":
                GoToMaterialsView.Execute().Subscribe();
                break;
            case "ProjectsView":
                GoToProjectsView.Execute().Subscribe();
                break;
            case "PluginsView":
                GoToPluginsView.Execute().Subscribe();
                break;
            case "SettingsView":
                GoToSettingsView.Execute().Subscribe();
                break;
            case "InkscapeView":
                GoToInkscapeView.Execute().Subscribe();
                break;
        }
    }

    /// <summary>
    /// Called with each licence value on the main thread. Repeated true or false values do nothing
    /// because of the index checks.
    /// </summary>
    private void SetCameraTabAvailable(bool available)
    {
        var index = NavigationHeader.IndexOfTag("CameraView");
        if (available)
        {
            // Antes de Materiais; sem Materiais, no fim da lista.
            if (index < 0)
            {
                var after = NavigationHeader.IndexOfTag("MaterialsView");
                // Example: with tabs Svg, GCode, Engraving3D, Connections, Materials, ...,
                // MaterialsView sits at index 4, so the camera tab goes in at 4, just before it.
                // If MaterialsView is absent, IndexOfTag returns -1 and the camera tab is
                // appended.
                NavigationHeader.Tabs.Insert(after < 0 ? NavigationHeader.Tabs.Count : after, _cameraTab);
            }
        }
        else if (index >= 0)
        {
            // Leaves the camera screen before its tab disappears, so the header never shows a
            // current view that has no tab.
            if (CurrentView == CameraViewModel)
                NavigateToView("SvgView").Subscribe();
            NavigationHeader.Tabs.RemoveAt(index);
        }

        // Reapplies the selected tag after the list may have changed, so the header's selection
        // matches the tabs now present.
        NavigationHeader.SelectTab(NavigationHeader.SelectedTag);
    }

    /// <summary>
    /// Runs synchronously and returns an observable that has already completed with one Unit, which
    /// lets it serve as a command body.
    /// </summary>
    private IObservable<Unit> NavigateToView(string navigationTag)
    {
        // Unknown tags fall back to the workspace view, but SelectTab below still receives the tag
        // as given.
        CurrentView = navigationTag switch
        {
            "GCodeView" => GCodeViewModel,
            "Engraving3DView" => Engraving3DViewModel,
            "ConnectionsView" => ConnectionsViewModel,
            "CameraView" => CameraViewModel,
            "MaterialsView" => MaterialsViewModel,
            "ProjectsView" => ProjectsViewModel,
            "PluginsView" => PluginsViewModel,
            "SettingsView" => SettingsViewModel,
            "InkscapeView" => InkscapeViewModel,
            _ => SvgViewModel
        };

        NavigationHeader.SelectTab(navigationTag);

        // A lista de projetos salvos só atualiza com a aba aberta — evita
        // trabalho de UI escondido atrás da tela ativa.
        ProjectsViewModel.IsActive = CurrentView == ProjectsViewModel;

        return Observable.Return(Unit.Default);
    }
}
