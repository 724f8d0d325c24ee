/*
 * Shell view model for the Cartesian machine module: it owns the page view models, chooses which
 * one is shown in CurrentView and keeps the navigation header's tab list and selection matched to
 * that choice. The constructor does the wiring. It relays toast events from child pages, marshals
 * connection, door and sensor events from the connections page onto the UI thread, pushes settings
 * into the workspace and execution pages, and turns the progress and import services into
 * read-only properties. Navigation from header tabs, commands, the tutorial, test files, plugins
 * and project imports all ends in NavigateToView. The camera tab is added or removed at runtime as
 * an account feature turns on or off.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Projects;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Cartesian.Pages.Svg;
using DorleLix.Modules.Cartesian.Pages.Gcode;
using DorleLix.Modules.Cartesian.Pages.Connection;
using DorleLix.Modules.Cartesian.Pages.Settings;
using DorleLix.Modules.Cartesian.Pages.Inkscape;
using DorleLix.Modules.Cartesian.Components.Dialog;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.Feedback;
using DorleLix.Modules.Shared.Components.Tutorial;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Tutorial;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using DorleLix.Modules.Shared.Pages.Camera;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Projects;
using DorleLix.Modules.Shared.Components.NavigationHeader;
using DorleLix.Modules.Shared.ViewModels;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using System.Reactive.Linq;

namespace DorleLix.Modules.Cartesian
{
    public class CartesianViewModel : ViewModelBase, IShellViewModel
    {
        /// <summary>
        /// One tab instance is reused: it is inserted and removed as the camera feature toggles,
        /// and is always found again by its Tag.
        /// </summary>
        private readonly TabItemModel _cameraTab = new TabItemModel
        {
            Header = "Câmera", Tag = "CameraView", Icon = PackIconLucideKind.Camera
        };

        // Progresso do processamento pesado (reativo).
        private readonly ObservableAsPropertyHelper<int> _progress;
        /// <summary>
        /// Visible only while progress is strictly between 0 and 100; see the projection in the
        /// constructor.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _progressVisible;
        /// <summary>
        /// Starts as the fallback text given to ToProperty until the progress service emits its
        /// first message.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _progressMessage;
        // Mensagem do importador de projeto/arquivo, exibida na sobreposição de "Importando".
        private readonly ObservableAsPropertyHelper<string> _importStatus;
        /// <summary>
        /// Used both as the source of imported SVG paths and as the holder of the overlay text that
        /// the test-file and plugin loaders set and clear.
        /// </summary>
        private readonly ProjectImportService _projectImport;

        /// <summary>
        /// Disparado quando o ViewModel quer mostrar um toast de sucesso
        /// visível em qualquer aba.
        /// </summary>
        public event Action<string> ToastRequested;

        /// <summary>
        /// Relays warning toasts from the camera, connections, execution and materials pages and
        /// from failed project imports, so one subscriber on the shell sees all of them.
        /// </summary>
        public event Action<string> WarningToastRequested;

        /// <summary>
        /// Raised only after a project SVG has loaded and the workspace is shown, so the listener
        /// brings the window forward once the content is already on screen.
        /// </summary>
        public event Action ActivationRequested;

        /// <summary>
        /// Holds one of the page view models; it is assigned only in NavigateToView after
        /// construction, and the constructor starts it on the workspace.
        /// </summary>
        [Reactive] public object CurrentView { get; set; }
        /// <summary>
        /// Created here but never navigated in the shown code; page switching goes through
        /// CurrentView.
        /// </summary>
        public RoutingState Router { get; } = new RoutingState();

        public NavigationHeaderViewModel NavigationHeader { get; }
        public AccountViewModel Account { get; }
        public FeedbackViewModel Feedback { get; }
        public UpdatesViewModel Updates { get; }
        public TutorialViewModel Tutorial { get; }

        public ReactiveCommand<Unit, Unit> GoToSvgView { get; }
        public ReactiveCommand<SvgModuleFacade, Unit> GoToGCodeView { get; }
        public ReactiveCommand<Unit, Unit> GoToConnectionsView { get; }
        public ReactiveCommand<Unit, Unit> GoToSettingsView { get; }
        public ReactiveCommand<Unit, Unit> GoToInkscapeView { get; }
        public ReactiveCommand<Unit, Unit> GoToCameraView { get; }
        public ReactiveCommand<Unit, Unit> GoToMaterialsView { get; }
        public ReactiveCommand<Unit, Unit> GoToProjectsView { get; }
        public ReactiveCommand<Unit, Unit> GoToPluginsView { get; }

        public SvgViewModel SvgViewModel { get; }
        public GCodeViewModel GCodeViewModel { get; }
        public ConnectionsViewModel ConnectionsViewModel { get; }
        public SettingsViewModel SettingsViewModel { get; }
        public InkscapeViewModel InkscapeViewModel { get; }
        public MaterialsViewModel MaterialsViewModel { get; }
        public ProjectsViewModel ProjectsViewModel { get; }
        public PluginsViewModel PluginsViewModel { get; }
        public CameraViewModel CameraViewModel { get; }

        /// <summary>
        /// ToProperty gives default(int), which is 0, until the service's first value arrives on
        /// the UI thread.
        /// </summary>
        public int Progress => _progress.Value;
        public bool ProgressBarVisible => _progressVisible.Value;
        public string ProgressMessage => _progressMessage.Value;
        /// <summary>Texto da sobreposição de "Importando"; vazio quando não há importação.</summary>
        public string ImportStatus => _importStatus.Value;

        /// <summary>
        /// Stays empty until the connections page reports a status; the tutorial's connection text
        /// reads it at call time.
        /// </summary>
        [Reactive] public string CurrentMachine { get; set; } = "";

        /// <summary>
        /// Keeps its initial value in the shown code; the status handler updates only the machine
        /// name, title, subtitle and type.
        /// </summary>
        [Reactive] public string ConnectionStatus { get; set; } = "Sem conexão";

        [Reactive] public string MachineStatusTitle { get; set; } = MachineStatusDisplay.Uninitialized.Title;
        [Reactive] public string MachineStatusSubtitle { get; set; } = MachineStatusDisplay.Uninitialized.Subtitle;

        /// <summary>
        /// Cor do pill em função da categoria de status. Atualizado pelo mesmo evento que
        /// alimenta os textos (ConnectionUiStatusChanged) no thread de UI, para os três
        /// campos chegarem em sincronia ao header.
        /// </summary>
        [Reactive] public MachineStatusType MachineStatusType { get; set; }

        /// <summary>
        /// Porta do equipamento aberta — mostrada como indicador no header.
        /// </summary>
        [Reactive] public bool IsDoorOpen { get; set; }

        /// <summary>
        /// A single dialog instance is reused; OpenDoorWarningCommand refreshes its laser-only flag
        /// before each opening.
        /// </summary>
        public DoorOpenDialogViewModel DoorOpenDialog { get; } = new DoorOpenDialogViewModel();
        public ReactiveCommand<Unit, Unit> OpenDoorWarningCommand { get; }

        /// <summary>
        /// Erro de sensor — mesmo papel do estado da porta acima, alimentado pelo evento
        /// SensorErrorStateChanged da aba Conexões.
        /// </summary>
        [Reactive] public bool IsSensorError { get; set; }

        /// <summary>
        /// Its Message is replaced only when a new error text arrives, so after the error clears it
        /// still holds the last text.
        /// </summary>
        public SensorErrorDialogViewModel SensorErrorDialog { get; } = new SensorErrorDialogViewModel();
        public ReactiveCommand<Unit, Unit> OpenSensorErrorWarningCommand { get; }

        public string AppVersion => AppInfo.Version;

        /// <summary>
        /// Every dependency comes in from outside; the materials page is the one built here,
        /// through the factory, for the Cartesian machine type.
        /// </summary>
        public CartesianViewModel(NavigationHeaderViewModel navigationHeader,
                                  SvgViewModel svgViewModel, GCodeViewModel gcodeViewModel,
                                  ConnectionsViewModel connectionsViewModel, SettingsViewModel settingsViewModel, InkscapeViewModel inkscapeViewModel,
                                  IProgressService progressService,
                                  Func<MachineType, MaterialsViewModel> materialsVmFactory,
                                  ProjectsViewModel projectsViewModel,
                                  PluginsViewModel pluginsViewModel,
                                  CameraViewModel cameraViewModel,
                                  ProjectImportService projectImport,
                                  AccountViewModel account,
                                  FeedbackViewModel feedback,
                                  UpdatesViewModel updates,
                                  TutorialViewModel tutorial)
        {
            NavigationHeader = navigationHeader;
            Account = account;
            Feedback = feedback;
            Updates = updates;
            Tutorial = tutorial;

            ProjectsViewModel = projectsViewModel;
            PluginsViewModel = pluginsViewModel;
            CameraViewModel = cameraViewModel;
            // Child toasts go through the private relays below, so the shell's two events are the
            // single outlet for all pages.
            CameraViewModel.ToastRequested += OnSuccessToastRequested;
            CameraViewModel.WarningToastRequested += OnWarningToastRequested;

            _projectImport = projectImport;

            SvgViewModel = svgViewModel;
            GCodeViewModel = gcodeViewModel;
            // Gives the workspace a direct link to the execution page so the two can work on the
            // same job.
            SvgViewModel.GCode = GCodeViewModel;
            ConnectionsViewModel = connectionsViewModel;
            SettingsViewModel = settingsViewModel;
            InkscapeViewModel = inkscapeViewModel;
            // The factory is called once, so this shell keeps a single materials page for its
            // whole lifetime.
            MaterialsViewModel = materialsVmFactory(MachineType.Cartesian);

            ConnectionsViewModel.SuccessToastRequested += OnSuccessToastRequested;
            ConnectionsViewModel.WarningToastRequested += OnWarningToastRequested;
            // The same status event is handled twice, by the shell header and by the execution
            // page, in that order of subscription.
            ConnectionsViewModel.ConnectionUiStatusChanged += OnConnectionUiStatusChanged;
            ConnectionsViewModel.ConnectionUiStatusChanged += GCodeViewModel.OnConnectionUiStatusChanged;
            ConnectionsViewModel.DoorStateChanged += OnDoorStateChanged;
            ConnectionsViewModel.SensorErrorStateChanged += OnSensorErrorStateChanged;
            GCodeViewModel.ToastRequested += OnSuccessToastRequested;
            GCodeViewModel.WarningToastRequested += OnWarningToastRequested;
            MaterialsViewModel.ToastRequested += OnSuccessToastRequested;
            MaterialsViewModel.WarningToastRequested += OnWarningToastRequested;

            // The door flag is read on each execution, so a change to machine features shows the
            // next time the warning opens.
            OpenDoorWarningCommand = ReactiveCommand.Create(() =>
            {
                DoorOpenDialog.SetDoorBlocksOnlyLaser(MachineFeatures.Instance.DoorBlocksOnlyLaser);
                DoorOpenDialog.Open();
            });
            OpenSensorErrorWarningCommand = ReactiveCommand.Create(() => SensorErrorDialog.Open());

            // WhenAnyValue emits the current value on subscription, so each setting is copied over
            // at once and again on every change.
            SettingsViewModel
                .WhenAnyValue(x => x.IsShowCurrentPositionEnabled)
                .Subscribe(show => GCodeViewModel.ShowCurrentPositionMarker = show);
            // A null size falls back to 5; a null thickness below falls back to 0.5.
            SettingsViewModel
                .WhenAnyValue(x => x.PositionCrossSize)
                .Subscribe(size => GCodeViewModel.PositionCrossSizeMm = size ?? 5);
            SettingsViewModel
                .WhenAnyValue(x => x.PositionCrossThickness)
                .Subscribe(thickness => GCodeViewModel.PositionCrossThicknessMm = thickness ?? 0.5);
            // A new brush is built for each color change instead of changing a shared one.
            SettingsViewModel
                .WhenAnyValue(x => x.PositionCrossColor)
                .Subscribe(color => GCodeViewModel.PositionCrossBrush = new SolidColorBrush(color));
            SettingsViewModel
                .WhenAnyValue(x => x.IsObjectHighlightEnabled)
                .Subscribe(show => SvgViewModel.Workspace.ShowObjectHighlight = show);
            SettingsViewModel
                .WhenAnyValue(x => x.IsShowAllObjectsOutlineEnabled)
                .Subscribe(show => SvgViewModel.Workspace.ShowAllObjectsOutline = show);
            SettingsViewModel
                .WhenAnyValue(x => x.IsShowAllObjectsFillEnabled)
                .Subscribe(show => SvgViewModel.Workspace.ShowAllObjectsFill = show);

            // A atividade geral da aplicação acompanha a máquina: ligada enquanto há trabalho
            // rodando, pausado ou marcação em andamento.
            GCodeViewModel
                .WhenAnyValue(x => x.IsJobRunning, x => x.IsJobPaused, x => x.IsMarkInProgress,
                              (running, paused, marking) => running || paused || marking)
                .DistinctUntilChanged()
                .Subscribe(busy => MachineActivity.Report("cartesiano", busy));

            // Workspace layers and the execution preview are refreshed together, so both show the
            // same layer colors after a settings change.
            SettingsViewModel.LayerColorSettings.ColorsChanged += () =>
            {
                SvgViewModel.LayerManager.RefreshLayerColors();
                GCodeViewModel.RefreshLayerColors();
            };

            // Set before the tutorial and the tabs are wired, so the workspace is the starting
            // page even before any tab event arrives.
            CurrentView = SvgViewModel;
            WireTutorial();

            // The camera tab is absent here; it is inserted later by SetCameraTabAvailable when
            // the account feature allows it.
            NavigationHeader.Tabs = new ObservableCollection<TabItemModel>
            {
                new TabItemModel { Header = "Área de Trabalho", Tag = "SvgView", Icon = PackIconLucideKind.Image },
                new TabItemModel { Header = "Execução", Tag = "GCodeView", Icon = PackIconLucideKind.PlayCircle },
                new TabItemModel { Header = "Conexões", Tag = "ConnectionsView", Icon = PackIconLucideKind.Plug2 },
                new TabItemModel { Header = "Materiais", Tag = "MaterialsView", Icon = PackIconLucideKind.Gem },
                new TabItemModel { Header = "Projetos", Tag = "ProjectsView", Icon = PackIconLucideKind.FolderOpen },
                new TabItemModel { Header = "Plugins", Tag = "PluginsView", Icon = PackIconLucideKind.Puzzle },
                new TabItemModel { Header = "Configurações", Tag = "SettingsView", Icon = PackIconLucideKind.Settings2 }
            };
            // Subscribed before the commands below are created, so this must stay inside the
            // constructor with no await before the commands exist.
            NavigationHeader.TabSelectionChanged += OnNavigationTabChanged;

            // NavigateToView switches the view as soon as it is called; the returned observable
            // only emits a single Unit, which is why the command completes at once.
            GoToSvgView = ReactiveCommand.CreateFromObservable(() => NavigateToView("SvgView"));
            GoToConnectionsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("ConnectionsView"));
            GoToMaterialsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("MaterialsView"));
            GoToProjectsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("ProjectsView"));
            GoToPluginsView = ReactiveCommand.CreateFromObservable(() => NavigateToView("PluginsView"));
            GoToSettingsView =
                ReactiveCommand.CreateFromObservable(() => NavigateToView("SettingsView"));
            GoToInkscapeView = ReactiveCommand
                .CreateFromObservable(() => NavigateToView("InkscapeView"));
            GoToCameraView = ReactiveCommand.CreateFromObservable(() => NavigateToView("CameraView"));

            // A aba da câmera só aparece quando o recurso está liberado na conta.
            // Dispatch no MainThreadScheduler porque Tabs é ObservableCollection de UI.
            Account.WhenFeature("camera-cartesiana").ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(SetCameraTabAvailable);

            // The facade argument is not used here; the command only switches to the execution
            // page.
            GoToGCodeView = ReactiveCommand.Create<SvgModuleFacade>(svg => NavigateToView("GCodeView"));

            // Assigned with =, so it replaces any earlier handler instead of adding one as the +=
            // events do.
            SvgViewModel.FileListViewModel.OpenGCodeRequested = svg =>
            {
                OpenGCodeFromSvg(svg);
            };

            MaterialsViewModel.OpenSvgTestRequested += OpenSvgTestFile;
            ConnectionsViewModel.OpenTestFileRequested += OpenMachineTestFile;
            PluginsViewModel.SendToWorkspaceRequested += OpenGeneratedSvg;
            // After a plugin inserts into the open document, the shell only switches to the
            // workspace, since no new file has to be loaded.
            PluginsViewModel.InsertedIntoDocument += () => NavigateToView("SvgView");
            projectImport.SvgImported += OpenProjectSvg;
            // Import failures reach the user through the same warning relay as the pages' own
            // warnings.
            projectImport.ImportFailed += OnWarningToastRequested;

            // The overlay text follows the import service's StatusMessage, which the test-file and
            // plugin loaders here also set and clear.
            _importStatus = projectImport
                .WhenAnyValue(x => x.StatusMessage)
                .ToProperty(this, vm => vm.ImportStatus);

            _progress = progressService.Progress
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.Progress);

            // Example: progress 0 hides the bar, 42 shows it, and 100 hides it again.
            _progressVisible = progressService.Progress
                .Select(p => p > 0 && p < 100)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.ProgressBarVisible);

            _progressMessage = progressService.Message
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.ProgressMessage, "Trabalhando...");
        }

        /// <summary>
        /// The tutorial gets callbacks in place of copies, so it always uses the shell's navigation
        /// and the latest connection state.
        /// </summary>
        private void WireTutorial()
        {
            // Tells the shared tutorial which machine module it is running in.
            Tutorial.Module = MachineType.Cartesian;
            Tutorial.Navigate = tag => NavigateToView(tag);
            // Keys other than the two shown yield null. The connection text reads
            // MachineStatusType and CurrentMachine when it is asked, not when it is wired.
            Tutorial.StatusProvider = key => key switch
            {
                "connection" => TutorialStatusTexts.Connection(MachineStatusType, CurrentMachine),
                "driver" => TutorialStatusTexts.ComPorts(ReadComPorts()),
                _ => null
            };
        }

        /// <summary>
        /// Any exception from listing serial ports becomes an empty array, so the driver step of
        /// the tutorial still gets a list to show.
        /// </summary>
        private static string[] ReadComPorts()
        {
            try { return System.IO.Ports.SerialPort.GetPortNames(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// The preview is set before navigating so the execution page already holds the SVG when it
        /// becomes current.
        /// </summary>
        private void OpenGCodeFromSvg(SvgModuleFacade svg)
        {
            GCodeViewModel.SetSvgAsGcodePreview(svg);
            NavigateToView("GCodeView");
        }

        /// <summary>
        /// The choice depends only on the extension, ignoring case. Example: "plate.SVG" goes to
        /// the SVG loader, while "plate.nc" or a name with no extension is loaded as G-code.
        /// </summary>
        private void OpenMachineTestFile(string filePath)
        {
            if (filePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                OpenSvgTestFile(filePath);
                return;
            }
            GCodeViewModel.LoadGcodeFile(filePath);
            NavigateToView("GCodeView");
        }

        /// <summary>
        /// A load that fails is shown as a warning, and the view does not change. The finally
        /// always clears the overlay. Test files are loaded fitted to the area, unlike project and
        /// plugin SVGs.
        /// </summary>
        private async void OpenSvgTestFile(string filePath)
        {
            // Shows the import overlay while the load runs. If the load throws, the catch returns,
            // but the finally still clears the overlay first.
            _projectImport.SetStatus("Abrindo arquivo...");
            try
            {
                SvgViewModel.SelectedSvg = await UserSvgFiles.Instance.LoadSvgFileAsync(
                    filePath, MachineType.Cartesian, fitContentToArea: true);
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
            // Reached only after a successful load, so the workspace is shown with the new file
            // already selected.
            NavigateToView("SvgView");
        }

        /// <summary>
        /// Abre o SVG tirado do arquivo de um projeto, trocando a área de trabalho pra ele.
        /// Task (e não async void) pra que o serviço aguarde o carregamento e mostre a
        /// tela de "Importando" só até o SVG aparecer na tela.
        /// </summary>
        private async Task OpenProjectSvg(string filePath)
        {
            // Errors are not caught here; they flow out through the returned Task to the import
            // service that awaits it.
            var svg = await UserSvgFiles.Instance.LoadSvgFileAsync(
                filePath, MachineType.Cartesian, fitContentToArea: false);
            SvgViewModel.SelectedSvg = svg;
            NavigateToView("SvgView");
            // Raised last, after the file is selected and the workspace is current.
            ActivationRequested?.Invoke();
        }

        /// <summary>
        /// Abre um SVG gerado por plugin na área de trabalho e leva pra ela.
        /// </summary>
        private async void OpenGeneratedSvg(string filePath)
        {
            // The finally clears the overlay whether the load ends normally or throws; navigation
            // runs only when the load has succeeded.
            _projectImport.SetStatus("Abrindo imagem gerada...");
            try
            {
                SvgViewModel.SelectedSvg = await UserSvgFiles.Instance.LoadSvgFileAsync(
                    filePath, MachineType.Cartesian, fitContentToArea: false);
            }
            finally
            {
                _projectImport.SetStatus(null);
            }
            NavigateToView("SvgView");
        }

        /// <summary>
        /// Post queues the update on the UI thread and returns at once, so the header fields change
        /// after this handler returns, whichever thread raised the event.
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

        private void OnDoorStateChanged(bool isOpen)
        {
            // Door state is also posted to the UI thread, so the indicator changes only there.
            Dispatcher.UIThread.Post(() => IsDoorOpen = isOpen);
        }

        /// <summary>
        /// A null message means the error cleared; any other text, empty included, counts as an
        /// active error.
        /// </summary>
        private void OnSensorErrorStateChanged(string message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsSensorError = message != null;
                if (message != null) SensorErrorDialog.Message = message;
            });
        }

        /// <summary>
        /// The null-conditional invoke means a toast with no listener is dropped without error.
        /// </summary>
        private void OnSuccessToastRequested(string message)
        {
            ToastRequested?.Invoke(message);
        }

        private void OnWarningToastRequested(string message)
        {
            WarningToastRequested?.Invoke(message);
        }

        /// <summary>
        /// Tags that match no case are ignored. Execute returns a cold observable in ReactiveUI, so
        /// the Subscribe call is what runs each command.
        /// </summary>
        private void OnNavigationTabChanged(object sender, TabSelectionChangedEventArgs e)
        {
            switch (e.Tag)
            {
                case "SvgView":
                    GoToSvgView.Execute().Subscribe();
                    break;
                case "GCodeView":
                    GoToGCodeView.Execute().Subscribe();
                    break;
                case "ConnectionsView":
                    GoToConnectionsView.Execute().Subscribe();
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
                case "CameraView":
                    GoToCameraView.Execute().Subscribe();
                    break;
            }
        }

        /// <summary>
        /// Any unknown tag shows the workspace, but the header is still asked to select the tag as
        /// given.
        /// </summary>
        private IObservable<Unit> NavigateToView(string tag)
        {
            // Sem a aba "Câmera" no header, cai na área de trabalho.
            if (tag == "CameraView" && NavigationHeader.IndexOfTag("CameraView") < 0)
                tag = "SvgView";

            CurrentView = tag switch
            {
                "GCodeView" => GCodeViewModel,
                "ConnectionsView" => ConnectionsViewModel,
                "CameraView" => CameraViewModel,
                "MaterialsView" => MaterialsViewModel,
                "ProjectsView" => ProjectsViewModel,
                "PluginsView" => PluginsViewModel,
                "SettingsView" => SettingsViewModel,
                "InkscapeView" => InkscapeViewModel,
                _ => (object)SvgViewModel,
            };
            // Selecting the tab here keeps the header matched when navigation starts from a
            // command, tutorial or loader and not from a tab click.
            NavigationHeader.SelectTab(tag);
            // Recomputed on every navigation, so the projects page is active only while it is the
            // current view and turns inactive as soon as any other page is shown.
            ProjectsViewModel.IsActive = CurrentView == (object)ProjectsViewModel;
            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Adds or removes the shared camera tab, in place, in the header's tab collection.
        /// Repeated calls with the same flag change nothing in the list.
        /// </summary>
        private void SetCameraTabAvailable(bool available)
        {
            int index = NavigationHeader.IndexOfTag(_cameraTab.Tag);
            if (available)
            {
                if (index < 0)
                {
                    // The camera tab goes just before Materials. Example: with workspace,
                    // execution, connections and materials at 0 to 3, it is inserted at 3 and
                    // materials moves to 4. With no materials tab it is appended at the end.
                    int materialsIndex = NavigationHeader.IndexOfTag("MaterialsView");
                    NavigationHeader.Tabs.Insert(
                        materialsIndex < 0 ? NavigationHeader.Tabs.Count : materialsIndex,
                        _cameraTab);
                }
            }
            else if (index >= 0)
            {
                // Leaves the camera page for the workspace before its tab is removed, so the view
                // is never left on a page with no tab.
                if (CurrentView == (object)CameraViewModel)
                    NavigateToView("SvgView").Subscribe();
                NavigationHeader.Tabs.RemoveAt(index);
            }

            // Re-applies the header's current selection against the changed tab list, so the
            // selected tab is still marked after the insert or removal.
            NavigationHeader.SelectTab(NavigationHeader.SelectedTag);
        }
    }
}
