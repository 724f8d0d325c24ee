/*
 * Drives the galvo laser job page. It loads G-code jobs into the shared list, derives per-layer
 * rows and a vector preview from the active file, and sends jobs, frame (Light) runs, Z moves and
 * conveyor commands to the connected board. The active file is the facade's TempGcodePath, or the
 * GCodeTransformService output when CurrentActiveGCodeSource is Transformed and that file exists;
 * GetActiveGCodePath resolves it for the preview, timing, layer rows and a sent job alike. Board
 * commands run one at a time through RunMachineCommandWithProgressAsync, and
 * StopCurrentOperationAsync waits on _machineCommandDone before a new Light or DueIt starts.
 * Conveyor speed writes are throttled and tracked by a TaskCompletionSource, so start, stop and
 * cancel paths first wait for the pending write, and conveyor runs share one cancellation source
 * with those paths.
 */
using Avalonia.Collections;
using DorleLix.Modules.Galvo.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using GalvoGarritixDLL.Models;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.FileDropdown;
using DorleLix.Modules.Shared.Components.ObjectTemplateManager;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Services.Conveyor;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.FileTransformation;
using DorleLix.Modules.Shared.Services.GCode;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg.Skia;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using ShimSkiaSharp;
using SvgFormatter = DorleLix.Modules.Shared.Features.Svg.SvgFormatter;

namespace DorleLix.Modules.Galvo.Pages.Gcode
{
    public class GCodeViewModel : ViewModelBase
    {
        /// <summary>
        /// Fallback laser power and mark speed for layers. BuildDefaultMachineParameters copies
        /// both into each parameter set it makes, BuildLayerQueueItems receives them as defaults,
        /// and _layerMarkSpeed is the estimate's mark speed when the board's parameters can't be
        /// read.
        /// </summary>
        private float _layerPower = 35f;
        private float _layerMarkSpeed = 100f;
        /// <summary>
        /// Layer definitions copied from the facade's formatter by ExtractLayerMachineParameters.
        /// The Resolve* helpers and FindSvgLayer match G-code layers against this list by id, then
        /// by name, then by 1-based position.
        /// </summary>
        private readonly List<SvgFormatter.LayerParameters> _svgLayerParameters = new();
        private const string LayerHeaderPrefix = ";***** Nome Camada:";
        /// <summary>
        /// Keeps the frame (Light) outline on the board in step with the job. It is built in the
        /// constructor with callbacks that prepare the visible-layer file, restart or stop the
        /// frame, and refuse refreshes while a machine command runs.
        /// </summary>
        private readonly GalvoFrameRefresher _frameRefresher;
        /// <summary>
        /// Leading texts of board replies that ExecuteWithMachineCheckAsync shows as a warning
        /// toast instead of an error dialog. IsZMovementWarning compares them against the start of
        /// the trimmed reply, ignoring case.
        /// </summary>
        private static readonly string[] ZMovementWarningPrefixes =
        {
            "Falta fazer Homing",
            "Falta espessura",
            "Lim. maximo",
            "Lim. fisico sup.",
            "Limite minimo",
            "Lim. fisico inf.",
            "Numero invalido"
        };
        /// <summary>
        /// Because the field is static, one permit is shared by every instance.
        /// SetSvgAsGcodePreview waits for it, while RegeneratePreview only tries it and skips the
        /// redraw when a generation holds it.
        /// </summary>
        private static readonly SemaphoreSlim _previewUpdateLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The canvas size is read from the active work area on each access, so a machine change is
        /// picked up without rebuilding the view model. The half sizes give the symmetric preview
        /// bounds used when the camera is off.
        /// </summary>
        private static float PreviewCanvasWidthMm => (float)GalvoWorkArea.Instance.WidthMm;
        private static float PreviewCanvasHeightMm => (float)GalvoWorkArea.Instance.HeightMm;
        private static float PreviewHalfCanvasWidthMm => PreviewCanvasWidthMm / 2f;
        private static float PreviewHalfCanvasHeightMm => PreviewCanvasHeightMm / 2f;
        
        /// <summary>Área útil de gravação da máquina ativa</summary>
        public GalvoWorkArea WorkArea => GalvoWorkArea.Instance;

        public PopupDialogViewModel ErrorDialog { get; }
        /// <summary>ViewModel para configurações de execução com câmera</summary>
        [Reactive]
        public CameraExecutionSettingsViewModel CameraExecutionSettings { get; set; }
        
        /// <summary>ViewModel do overlay de preview da câmera (alinhado ao canvas)</summary>
        public CameraPreviewOverlayViewModel CameraOverlay { get; }

        /// <summary>Editor de desenho: posição do Trabalho sobre o canvas.</summary>
        public GCodeCanvasEditor CanvasEditor { get; }

        [Reactive]
        public FileDropdownViewModel? FileDropdownViewModel { get; private set; }
        [Reactive]
        public SvgModuleFacade? SelectedSvg { get; set; }
        [Reactive]
        public float PreviewWidthMm { get; set; }
        [Reactive]
        public float PreviewHeightMm { get; set; }
        /// <summary>
        /// Set by GenerateGalvoGcodePreview when the drawn data passes any edge of the work area by
        /// more than 0.5 mm. It is cleared along with the preview.
        /// </summary>
        [Reactive]
        public bool IsGcodeOutOfBounds { get; set; }
        /// <summary>
        /// Holds one visual per drawn layer and is rebuilt from scratch on each preview.
        /// ClearVectorPreview empties it when no job content is available.
        /// </summary>
        public AvaloniaList<GCodePreviewLayerVisual> VectorPreviewLayerSegments { get; }
        [Reactive]
        public bool ShowLaserTravelPath { get; set; }
        [Reactive]
        public Geometry? LaserTravelPathGeometry { get; set; }
        public ReactiveCommand<Unit, Unit> ToggleLaserTravelPathCommand { get; }
        [Reactive]
        public string? LoadedGcodeName { get; set; }
        /// <summary>
        /// True while RunMachineCommandWithProgressAsync runs an action. While it is set, new
        /// commands return without doing anything and the frame refresher does not refresh.
        /// </summary>
        [Reactive]
        public bool IsMachineCommandInProgress { get; private set; }
        public JobTimingViewModel JobTiming { get; } = new JobTimingViewModel();
        [Reactive]
        public string MachineStatusTitle { get; set; } = MachineStatusDisplay.Uninitialized.Title;
        [Reactive]
        public string MachineStatusSubtitle { get; set; } = MachineStatusDisplay.Uninitialized.Subtitle;
        [Reactive]
        public MachineStatusType MachineStatusType { get; set; }
        [Reactive]
        public bool IsRotaryAxisPreviewActive { get; private set; }
        [Reactive]
        public string LastMarkingStatusMessage { get; set; } = "Última gravação: -";
        [Reactive]
        public string CurrentZPositionText { get; set; } = "Z: 0.00 mm";
        /// <summary>
        /// Galvo position the pointer jumps to through ParkPointerAsync after camera or conveyor
        /// work. Both coordinates default to -50.
        /// </summary>
        [Reactive]
        public double PointerParkX { get; set; } = -50;
        [Reactive]
        public double PointerParkY { get; set; } = -50;
        [Reactive]
        public bool IsConveyorRunning { get; private set; }
        [Reactive]
        public bool IsConveyorPanelExpanded { get; set; }
        [Reactive]
        public string ConveyorCommunicationStatusText { get; private set; } = "Não verificada";
        [Reactive]
        public bool IsConveyorCommunicationReady { get; private set; }
        public event Action<string>? ToastRequested;
        public event Action<string>? WarningToastRequested;
        /// <summary>
        /// Cancellation source of the conveyor run in progress, or null. The cancel and stop paths
        /// cancel it, and a run clears it in its finally only if the field still holds that run's
        /// own instance.
        /// </summary>
        private CancellationTokenSource? _conveyorCts;
        /// <summary>
        /// Checked between queued layers in MarkAllQueuedAsync and at the start of each conveyor
        /// object. Cancel and stop paths set it, and each start path clears it before running.
        /// </summary>
        private bool _cancelRequestedByUser;
        /// <summary>
        /// Task of the latest RunMachineCommandWithProgressAsync call, completed in its finally.
        /// StopCurrentOperationAsync awaits it so that a stopped command has fully unwound before
        /// the next one starts.
        /// </summary>
        private Task _machineCommandDone = Task.CompletedTask;
        /// <summary>
        /// Last speed sent to the board. ApplyPendingConveyorSpeedAsync compares against it so that
        /// the same speed is not sent twice.
        /// </summary>
        private int? _configuredConveyorSpeedHz;
        /// <summary>
        /// Conveyor speed writes go through this throttler, built with a 300 ms minimum interval
        /// and a queue size of one. Its OnCommandError handler, attached in the constructor, marks
        /// the conveyor link as failed on the UI thread.
        /// </summary>
        private readonly CommandThrottler _conveyorSpeedThrottler = new CommandThrottler(minIntervalMs: 300, maxQueueSize: 1);
        /// <summary>
        /// Speed chosen in the panel but not yet confirmed on the board. It becomes null once
        /// ApplyPendingConveyorSpeedAsync has sent the latest value.
        /// </summary>
        private int? _pendingConveyorSpeedHz;
        private readonly object _conveyorSpeedUpdateSync = new();
        /// <summary>
        /// Non-null while a throttled speed write is queued or running.
        /// WaitForPendingConveyorSpeedUpdateAsync returns its task so that commands wait for the
        /// write. The lock on _conveyorSpeedUpdateSync guards it because the write may finish on
        /// another thread.
        /// </summary>
        private TaskCompletionSource<bool>? _conveyorSpeedUpdateTcs;
        private void OnCalibrationWarningToastRequested(string message)
        {
            WarningToastRequested?.Invoke(message);
        }
        /// <summary>
        /// Clamped into 0 to 241 mm on every set: 300 becomes 241, -2 becomes 0, and null stays
        /// null.
        /// </summary>
        public decimal? PieceThicknessMm
        {
            get => _pieceThicknessMm;
            set => this.RaiseAndSetIfChanged(ref _pieceThicknessMm,
                value.HasValue ? Math.Clamp(value.Value, 0m, 241m) : null);
        }
        // Thickness editor state
        private readonly List<float> _predefinedValues = new() { 0.1f, 1f, 5f, 10f, 50f };
        private decimal? _pieceThicknessMm = 0m;
        private readonly IProgressService _progressService;
        private readonly GCodeLayerService _gcodeLayerService;
        private readonly GCodeTimingService _gcodeTimingService;
        private readonly IGcodeFileDialogService _gcodeFileDialogService;
        int _sliderIndex;
        /// <summary>
        /// Picks the Z step from _predefinedValues (0.1, 1, 5, 10, 50 mm) and copies it into
        /// SliderValue. The constructor sets index 3, which gives 10 mm. An index outside 0 to 4
        /// makes the list lookup throw.
        /// </summary>
        public int SliderIndex
        {
            get => _sliderIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _sliderIndex, value);
                SliderValue = _predefinedValues[_sliderIndex];
            }
        }
        float _sliderValue;
        /// <summary>
        /// Z step in mm that the jog commands pass to MoveZAsync. Only the SliderIndex setter
        /// writes it.
        /// </summary>
        public float SliderValue
        {
            get => _sliderValue;
            private set => this.RaiseAndSetIfChanged(ref _sliderValue, value);
        }
        /// <summary>
        /// Decides whether GetActiveGCodePath returns the transformed output or the facade's own
        /// file. GetActiveGCodePath drops it back to Original when the transformed file is missing.
        /// </summary>
        [Reactive] private ActiveGCodeSource CurrentActiveGCodeSource { get; set; } = ActiveGCodeSource.Original;
        /// <summary>
        /// Editable per-layer rows read from the active file. Their IsVisible flags filter the
        /// preview, the frame file and the marking queue. ApplyAllLayerParametersAsync writes their
        /// power and speed back to the G-code files.
        /// </summary>
        public AvaloniaList<GCodeLayerParameterSummary> ActiveGcodeLayers { get; } = new();
        [Reactive]
        public bool HasLayerParameterChanges { get; set; }
        [Reactive]
        public ISession? Session { get; set; }
        public AvaloniaList<SvgModuleFacade> GcodeFiles => UserGcodeFiles.Instance.ListaGcodesUsuario;
        public bool CanSaveGcode => SelectedSvg != null;
        /// <summary>
        /// Null unless the session's controller is a GalvoController. Connection and Api chain from
        /// it, so both are null whenever it is.
        /// </summary>
        public GalvoController? Controller => Session?.Controller as GalvoController;
        public IConnection? Connection => Controller?.Connection;
        public GalvoApi? Api => Controller?.Api as GalvoApi;
        public IObservable<bool> CanControl { get; }
        private readonly ObservableAsPropertyHelper<bool> _hasZAxisControl;
        /// <summary>
        /// True when there is no controller, when the controller is not a galvo one, or when the
        /// galvo model has ESP. It starts true before the first value arrives.
        /// </summary>
        public bool HasZAxisControl => _hasZAxisControl.Value;
        [Reactive]
        public ObjectTemplateManagerViewModel ObjectTemplateManager { get; set; }
        [Reactive]
        public bool IsObjectTemplatePageOpen { get; set; }
        public ReactiveCommand<Unit, Unit> OpenObjectTemplatePageCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> CloseObjectTemplatePageCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> LoadGcodeCommand { get; }
        public ReactiveCommand<SvgModuleFacade, Unit> RemoveGcodeCommand { get; }
        public ReactiveCommand<string, Unit> RenameGcodeCommand { get; }
        public ReactiveCommand<Unit, Unit> RemoveAllGcodeCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveToGcodeListCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveGcodeCommand { get; }
        public ReactiveCommand<Unit, Unit> ReplicateGcodeCommand { get; }
        public ReplicateDialogViewModel ReplicateDialog { get; }
        public ReactiveCommand<GCodeLayerParameterSummary, Unit> ApplyLayerParametersCommand { get; }
        public ReactiveCommand<GCodeLayerParameterSummary, Unit> ToggleLayerVisibilityCommand { get; }
        public ReactiveCommand<Unit, Unit> JogUpCommand { get; }
        public ReactiveCommand<Unit, Unit> JogDownCommand { get; }
        public ReactiveCommand<Unit, Unit> HomingCommand { get; }
        public ReactiveCommand<Unit, Unit> SetFocusCurrentCommand { get; }
        public ReactiveCommand<Unit, Unit> AutoFocusCommand { get; }
        public ReactiveCommand<Unit, Unit> DueItCommand { get; }
        public ReactiveCommand<Unit, Unit> LightCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelWorkCommand { get; }
        public ReactiveCommand<Unit, Unit> StartConveyorMotorCommand { get; }
        public ReactiveCommand<Unit, Unit> StopConveyorMotorCommand { get; }
        public PopupDialogViewModel UnsavedChangesDialog { get; }
        public PopupDialogViewModel ClearAllDialog { get; }
        public PopupDialogViewModel LayerParametersOutdatedDialog { get; }

        /// <summary>
        /// Builds the dialogs, services and commands, then wires the reactive subscriptions. The
        /// SelectedSvg subscription is what loads a listed job into the page, so other code only
        /// needs to assign SelectedSvg. Commands that talk to the board take CanControl as their
        /// can-execute, so they disable while the board is disconnected.
        /// </summary>
        public GCodeViewModel(ISession session, IProgressService progressService, Func<IFileTransform, CameraExecutionSettingsViewModel> cameraExecFactory,
            GCodeLayerService gcodeLayerService, IGcodeFileDialogService gcodeFileDialogService, AccountViewModel account)
        {
            ErrorDialog = new PopupDialogViewModel
            {
                Title = "Erro",
                Icon = IconPacks.Avalonia.Lucide.PackIconLucideKind.TriangleAlert,
                Buttons = PopupDialogButtons.Ok
            };
            VectorPreviewLayerSegments = new AvaloniaList<GCodePreviewLayerVisual>();
            ReplicateDialog = new ReplicateDialogViewModel
            {
                Title = "Replicar Trabalho em ladrilhos",
                GapHint = "Vão borda a borda entre um ladrilho e o próximo (o Trabalho inteiro conta como um ladrilho só)",
                Note = "O Trabalho atual é o 1º ladrilho e fica onde está; os outros vão para a direita (colunas) e para baixo (linhas). A máquina faz um ladrilho inteiro por vez. Com 1 linha e 1 coluna o Trabalho volta ao original."
            };
            UnsavedChangesDialog = new PopupDialogViewModel
            {
                Title = "Alterações não salvas",
                Icon = IconPacks.Avalonia.Lucide.PackIconLucideKind.Save,
                Buttons = PopupDialogButtons.Cancelar | PopupDialogButtons.Salvar | PopupDialogButtons.FecharSemSalvar
            };
            ClearAllDialog = new PopupDialogViewModel
            {
                Title = "Limpar lista de Trabalhos",
                Icon = IconPacks.Avalonia.Lucide.PackIconLucideKind.Trash2,
                Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
            };
            LayerParametersOutdatedDialog = new PopupDialogViewModel
            {
                Title = "Parâmetros de camada não aplicados",
                Message = "Você alterou a potência ou a velocidade de uma ou mais camadas, mas essas mudanças ainda não foram aplicadas ao Trabalho. Deseja aplicá-las antes de enviar para a máquina?",
                Icon = IconPacks.Avalonia.Lucide.PackIconLucideKind.TriangleAlert,
                Buttons = PopupDialogButtons.Cancelar | PopupDialogButtons.Sim | PopupDialogButtons.Nao,
                YesLabel = "Atualizar e enviar",
                NoLabel = "Enviar sem atualizar"
            };

            Session = session;
            _progressService = progressService;
            _gcodeLayerService = gcodeLayerService;
            // The canRefresh callback keeps the frame refresher from restarting the frame while
            // another machine command holds IsMachineCommandInProgress.
            _frameRefresher = new GalvoFrameRefresher(
                PrepareFrameTarget,
                restartAsync: RestartFrameAsync,
                stopAsync: StopFrameOnMachineAsync,
                canRefresh: () => !IsMachineCommandInProgress);
            _gcodeTimingService = new GCodeTimingService(gcodeLayerService);
            _gcodeFileDialogService = gcodeFileDialogService;

            // Levantamento Z é exclusivo da versão com ESP.
            _hasZAxisControl = this.WhenAnyValue(x => x.Session.Controller)
                .Select(controller => controller is not GalvoController galvo
                                      || GalvoMachineCapabilities.HasEsp(galvo.Model))
                .ToProperty(this, x => x.HasZAxisControl, initialValue: true, deferSubscription: false);

            // CanControl: true quando conectado no momento — reage à troca de controller E a mudanças
            // de status (desconectou / reconectou), pra habilitar/desabilitar os botões de controle.
            CanControl = this.WhenAnyValue(x => x.Session.Controller)
                .Select(controller => controller is GalvoController galvo
                    ? galvo.States.WhenAnyValue(s => s.CurrentStatus).Select(GalvoMachineStates.IsConnected)
                    : Observable.Return(false))
                .Switch()
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler);

            // Para o refresh do frame quando a máquina desconecta.
            CanControl
                .Where(canControl => !canControl)
                .Subscribe(_ => _frameRefresher.Stop());
            // WhenAnyValue emits the initial false first, and Skip(1) drops it. As a result, the
            // refresher is told to resend the frame only when a machine command actually finishes.
            // The returned task is not awaited.
            this.WhenAnyValue(x => x.IsMachineCommandInProgress)
                .Where(inProgress => !inProgress)
                .Skip(1)
                .Subscribe(_ => _frameRefresher.NotifyGcodeChangedAsync());

            // The throttler may report failures off the UI thread, so the status update is posted
            // to the dispatcher.
            _conveyorSpeedThrottler.OnCommandError += ex => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                SetConveyorCommunicationFailed();
            });

            // The execution settings are built around a G-code transform service. Later code
            // reaches that service through FileTransform and binds it to each job's file paths.
            CameraExecutionSettings = cameraExecFactory(new GCodeTransformService());
            // The canvas editor gets the half work-area size through a callback, so it reads the
            // current machine's size each time instead of a value fixed here.
            CanvasEditor = new GCodeCanvasEditor(
                CameraExecutionSettings,
                () => new Avalonia.Point(WorkArea.HalfWidthMm, WorkArea.HalfHeightMm));
            CameraExecutionSettings.CalibrationWarningToastRequested += OnCalibrationWarningToastRequested;
            // Camera or placement changes raise this event. The handler redraws the preview from
            // the transformed file when the event asks for it.
            CameraExecutionSettings.GCodeUpdateRequested += OnGCodeUpdateRequested;
            // Gating do plano: a câmera só habilita aonde a assinatura permite.
            account.WhenFeature("camera-galvo")
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(allowed => CameraExecutionSettings.IsCameraFeatureAvailable = allowed);
            CameraOverlay = new CameraPreviewOverlayViewModel(
                CameraExecutionSettings,
                () => WorkArea.WidthMm,
                () => WorkArea.HeightMm);
            // Reads the rotary-axis flag once at start. Job loads, RegeneratePreview and calls
            // from other pages update it later.
            RefreshRotaryAxisPreviewState();

            // Inicia o campo de espessura com o valor salvo (útil pro auto foco)
            PieceThicknessMm = (decimal)Globals.GCodeSettingsOf(MachineType.Galvo).GalvoPieceThicknessMm;
            
            // Para operações em execução quando a câmera é desativada
            this.WhenAnyValue(x => x.CameraExecutionSettings.IsCameraActive)
                .DistinctUntilChanged()
                .Skip(1)
                .Where(isCameraActive => !isCameraActive)
                .Subscribe(isCameraActive =>
                {
                    // Para apenas refresh/ações em execução, sem desconectar a máquina/conveyor
                    StopCurrentOperationAsync();
                });

            LoadGcodeCommand = ReactiveCommand.CreateFromTask(LoadGcodeAsync);
            RemoveGcodeCommand = ReactiveCommand.CreateFromTask<SvgModuleFacade>(RemoveGcodeFromListAsync);
            RenameGcodeCommand = ReactiveCommand.Create<string>(RenameSelectedGcode);
            RemoveAllGcodeCommand = ReactiveCommand.CreateFromTask(RemoveAllGcodesAsync);
            SaveToGcodeListCommand = ReactiveCommand.CreateFromTask(SaveToGcodeListAsync);
            SaveGcodeCommand = ReactiveCommand.Create(SaveGcode);
            // Enabled only while a job is selected. ReplicateGcodeAsTiles also returns early when
            // SelectedSvg is null.
            ReplicateGcodeCommand = ReactiveCommand.Create(
                OpenReplicateDialog,
                this.WhenAnyValue(x => x.SelectedSvg, (SvgModuleFacade? facade) => facade != null));
            ReplicateDialog.OnConfirm = ReplicateGcodeAsTiles;
            // The command parameter is ignored, and applying always writes every row of
            // ActiveGcodeLayers.
            ApplyLayerParametersCommand = ReactiveCommand.CreateFromTask<GCodeLayerParameterSummary>(_ => ApplyAllLayerParametersAsync());
            ToggleLayerVisibilityCommand = ReactiveCommand.Create<GCodeLayerParameterSummary>(ToggleLayerVisibility);
            ToggleLaserTravelPathCommand = ReactiveCommand.Create(() => { ShowLaserTravelPath = !ShowLaserTravelPath; });
            JogUpCommand = ReactiveCommand.CreateFromTask(JogUpAsync, CanControl);
            JogDownCommand = ReactiveCommand.CreateFromTask(JogDownAsync, CanControl);
            DueItCommand = ReactiveCommand.Create(DueIt, CanControl);
            LightCommand = ReactiveCommand.Create(Light, CanControl);
            CancelWorkCommand = ReactiveCommand.Create(CancelJob, CanControl);
            StartConveyorMotorCommand = ReactiveCommand.CreateFromTask(StartConveyorMotorAsync, CanControl);
            StopConveyorMotorCommand = ReactiveCommand.CreateFromTask(StopConveyorMotorAsync, CanControl);
            HomingCommand = ReactiveCommand.CreateFromTask(StartHomingAsync, CanControl);
            SetFocusCurrentCommand = ReactiveCommand.CreateFromTask(SetFocusCurrentAsync, CanControl);
            AutoFocusCommand = ReactiveCommand.CreateFromTask(AutoFocusAsync, CanControl);

            // The dropdown shares the user's job list. Opening an entry only assigns SelectedSvg,
            // and the subscription below does the loading.
            FileDropdownViewModel = new FileDropdownViewModel
            {
                Files = GcodeFiles,
                RemoveSelectedCommand = RemoveGcodeCommand,
                RenameSelectedCommand = RenameGcodeCommand,
                OpenSelectedCommand = ReactiveCommand.Create(LoadSelectedGcode)
            };

            // Runs synchronously whenever SelectedSvg changes, including the assignments inside
            // the load, save and reset paths. A facade that is not in the user's list stops after
            // the timing reset and the open-file update. SetSvgAsGcodePreview assigns such facades
            // and prepares the page itself. Exceptions from loading are caught so that the
            // subscription stays alive for later selections.
            this.WhenAnyValue(x => x.SelectedSvg)
                .Subscribe(facade =>
                {
                    // Every change, null included, resets job timing and updates the open-file
                    // marker before the list check.
                    JobTiming.ResetForArtwork();
                    this.RaisePropertyChanged(nameof(CanSaveGcode));
                    FileDropdownViewModel.CurrentlyOpenFile = facade;

                    if (facade is not null && !GcodeFiles.Contains(facade))
                        return;

                    FileDropdownViewModel.SelectedFile = facade;
                    if (facade is null)
                        return;
                    try
                    {
                        ApplyLoadedGcodeSelection(facade);
                    }
                    catch (Exception)
                    {
                        // Caught here, so the subscription lives on for the next job.
                        DropUnreadableGcode(facade);
                    }
                });

            // Slider inicializa no índice 3 (10mm) 
            SliderIndex = 3;

            // Aplica persistência do painel de execução
            var savedPanel = Globals.UserSettings.GalvoSettings.ExecutionPanel;
            // The saved execution panel settings are bound before the template manager is built.
            // The panel's selected template name seeds the manager.
            CameraExecutionSettings.EnablePersistence(savedPanel, SettingsAutoSave.Request);

            // ViewModel do gerenciador de templates de objeto.
            ObjectTemplateManager = new ObjectTemplateManagerViewModel(
                CameraExecutionSettings.CameraService,
                CameraExecutionSettings.TrackingService,
                savedPanel.SelectedTemplateName);
            // Writes the new template name into the saved panel and requests a save only when the
            // name differs, so reselecting the same template triggers no save. A cleared selection
            // is stored as an empty name.
            ObjectTemplateManager.SelectedTemplateChanged += template =>
            {
                var templateName = template?.Name ?? string.Empty;
                if (templateName == savedPanel.SelectedTemplateName)
                    return;

                savedPanel.SelectedTemplateName = templateName;
                SettingsAutoSave.Request();
            };

            // Encaminha os feedbacks do gerenciador de templates pro toast principal.
            ObjectTemplateManager.ToastRequested += msg => ToastRequested?.Invoke(msg!);

            // Detecção relaxada só com a esteira parada.
            ObjectTemplateManager.CanRelaxDetection = () => !IsConveyorRunning;

            // Sincroniza o template selecionado com o painel de execução.
            ObjectTemplateTargetSync.Attach(ObjectTemplateManager, CameraExecutionSettings);

            // Aplica na placa a velocidade da esteira selecionada.
            this.WhenAnyValue(x => x.CameraExecutionSettings.SelectedConveyorSpeedHz)
                .Skip(1)
                .DistinctUntilChanged()
                .Subscribe(selectedSpeedHz =>
                {
                    // The requested speed is recorded even when the conveyor is uncontrolled or no
                    // API exists. The next start then sends it through
                    // ApplyPendingConveyorSpeedAsync.
                    _pendingConveyorSpeedHz = selectedSpeedHz;
                    if (!ControlsConveyor)
                        return;

                    var speedApi = Api;
                    if (speedApi == null)
                    {
                        SetConveyorCommunicationFailed();
                        return;
                    }

                    // The speed-update task is opened before queuing, so a start, stop or cancel
                    // issued right after this waits for the write. The tracked method completes it
                    // in its finally once it runs.
                    BeginConveyorSpeedUpdate();
                    _conveyorSpeedThrottler.EnqueueFireAndForget(
                        () => ApplyPendingConveyorSpeedTrackedAsync(speedApi),
                        "ConveyorSpeedChanged");
                });

            // Ao expandir o painel da esteira (lazy — só quando o usuário abre), consulta a placa
            this.WhenAnyValue(x => x.IsConveyorPanelExpanded)
                .Skip(1)
                .Where(isExpanded => isExpanded)
                .Subscribe(isExpanded =>
                {
                    // The board status is queried only when the panel opens and the conveyor is
                    // controlled. The refresh task is not awaited.
                    if (ControlsConveyor)
                        _ = RefreshConveyorCommunicationStatusAsync(Api);
                });

            // This subscription has no Skip, so a conveyor that is uncontrolled at start is shown
            // as having no control right away. The next subscription skips the initial value and
            // queries the board again only when control is turned back on.
            this.WhenAnyValue(x => x.CameraExecutionSettings.ConveyorUncontrolled)
                .Where(uncontrolled => uncontrolled)
                .Subscribe(_ => SetConveyorCommunication(false, "Sem controle"));
            this.WhenAnyValue(x => x.CameraExecutionSettings.ConveyorUncontrolled)
                .Skip(1)
                .Where(uncontrolled => !uncontrolled)
                .Subscribe(controlled => _ = RefreshConveyorCommunicationStatusAsync(Api));

            // Abre/fecha a página de templates de objeto.
            OpenObjectTemplatePageCommand = ReactiveCommand.Create(() =>
            {
                IsObjectTemplatePageOpen = true;
                ObjectTemplateManager.IsScreenOpen = true;
                // Retoma a detecção da câmera ao abrir a página.
                try
                {
                    // Resuming detection may throw. The failure is swallowed so that the page
                    // still opens.
                    CameraExecutionSettings.CameraService.ResumeDetection();
                }
                catch (Exception)
                {
                    // Falha da câmera na entrada da tela não derruba a página.
                }
            });
            CloseObjectTemplatePageCommand = ReactiveCommand.Create(() =>
            {
                IsObjectTemplatePageOpen = false;
                ObjectTemplateManager.IsScreenOpen = false;
            });
        }
        
        /// <summary>
        /// Called when a job is closed elsewhere. The page clears only if that job is the one it
        /// shows, and the list itself is left untouched.
        /// </summary>
        public void ForgetClosedSvg(SvgModuleFacade facade)
        {
            if (SelectedSvg != facade)
                return;

            ResetLoadedGcodeState();
        }

        /// <summary>Recebe o estado de conexão do banner global e mostra embaixo do botão.</summary>
        public void OnConnectionUiStatusChanged(string machineName, MachineStatusDisplay status)
        {
            // Status updates can arrive off the UI thread, so the three bound properties are set
            // through a posted dispatcher callback.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                MachineStatusTitle = status.Title;
                MachineStatusSubtitle = status.Subtitle;
                MachineStatusType = status.Type;
            });
        }

        /// <summary>Atualiza o aviso visual caso o arquivo global da máquina tenha sido alterado em outra tela.</summary>
        public void RefreshRotaryAxisPreviewState()
        {
            IsRotaryAxisPreviewActive = Globals.GCodeSettingsOf(MachineType.Galvo).EixoRotativo;
        }


        /// <summary>
        /// Opens the dropdown's chosen entry. Choosing the job already shown does nothing, so that
        /// job is not reloaded.
        /// </summary>
        private void LoadSelectedGcode()
        {
            var selectedFacade = FileDropdownViewModel?.SelectedFile;
            if (selectedFacade is null || selectedFacade == SelectedSvg)
                return;

            SelectedSvg = selectedFacade;
        }

        /// <summary>
        /// Removal waits for the unsaved-changes dialog; a cancel, or a save that returns false,
        /// keeps the job in the list. The page state is reset only when the removed job was the one
        /// shown.
        /// </summary>
        private async Task RemoveGcodeFromListAsync(SvgModuleFacade? facade)
        {
            if (facade is null) return;

            bool saved = await AskToSaveGcode(facade);
            if (!saved) return;

            bool wasSelected = SelectedSvg == facade;
            UserGcodeFiles.Instance.UnloadGcodeFile(facade);

            if (!wasSelected)
                return;

            ResetLoadedGcodeState();
        }

        /// <summary>
        /// Mostra o diálogo padrão de alterações não salvas e retorna true se o usuário
        /// salvou ou preferiu continuar sem salvar.
        /// Retorna false se cancelou (caller decide o que fazer).
        /// </summary>
        private async Task<bool> AskToSaveGcode(SvgModuleFacade facade)
        {
            UnsavedChangesDialog.Message = $"O Trabalho \"{facade.Name}\" será removido da lista e quaisquer alterações não exportadas serão perdidas.";
            
            // Salvar passes on the save dialog's own result, so a cancelled file dialog also keeps
            // the job. FecharSemSalvar continues, and any other result, including Cancelar,
            // aborts.
            var result = await UnsavedChangesDialog.OpenAsync();
            switch (result)
            {
                case PopupDialogResult.Salvar:
                    return await SaveGcodeFacadeAsync(facade);
                case PopupDialogResult.FecharSemSalvar:
                    return true;
                default: // Cancelar
                    return false;
            }
        }

        /// <summary>
        /// Exports the job's temp file when it exists on disk, otherwise the facade's in-memory
        /// G-code, otherwise an empty text. The return value is whatever the file dialog service
        /// returns.
        /// </summary>
        private async Task<bool> SaveGcodeFacadeAsync(SvgModuleFacade facade)
        {
            var gcode = File.Exists(facade.TempGcodePath)
                ? await File.ReadAllTextAsync(facade.TempGcodePath)
                : facade.Gcode ?? string.Empty;

            return await _gcodeFileDialogService.SaveGcodeFileAsync(facade.Name, gcode);
        }

        /// <summary>
        /// Acts on the dropdown's selected entry, which need not be the job on the page. The shown
        /// name changes only when both are the same facade. A blank name does nothing.
        /// </summary>
        private void RenameSelectedGcode(string? newName)
        {
            var facade = FileDropdownViewModel?.SelectedFile;
            if (facade is null || string.IsNullOrWhiteSpace(newName))
                return;

            facade.SetDisplayName(newName);
            facade.Save();
            if (SelectedSvg == facade)
                LoadedGcodeName = facade.Name;
        }

        /// <summary>
        /// Nothing happens when the list is already empty, and only a Sim answer clears it. The
        /// list is emptied before the page state is reset.
        /// </summary>
        private async Task RemoveAllGcodesAsync()
        {
            if (GcodeFiles is null || GcodeFiles.Count == 0)
                return;

            ClearAllDialog.Message = "Todos os Trabalhos serão removidos da lista e quaisquer alterações não salvas serão perdidas.\r\n\r\nTem certeza que deseja prosseguir?";

            var result = await ClearAllDialog.OpenAsync();
            if (result != PopupDialogResult.Sim)
                return;

            UserGcodeFiles.Instance.ClearAll();
            ResetLoadedGcodeState();
        }

        /// <summary>A listed file that can't be read as a job leaves the list and the page.</summary>
        private void DropUnreadableGcode(SvgModuleFacade facade)
        {
            // Runs inside the SelectedSvg subscription's catch. The reset below sets SelectedSvg
            // to null, which re-enters that subscription with a null facade and returns there
            // early.
            UserGcodeFiles.Instance.UnloadGcodeFile(facade);
            ResetLoadedGcodeState();
            ErrorDialog.Message = "Erro ao carregar arquivo Trabalho.";
            ErrorDialog.Open();
        }

        /// <summary>
        /// Clears every piece of page state tied to a job: the selection, the name, the preview
        /// size and bounds flag, the drawn layers and travel path, the layer rows and the SVG layer
        /// copy. When a job was selected, setting SelectedSvg to null first runs the selection
        /// subscription, which resets job timing and clears the dropdown selection.
        /// </summary>
        private void ResetLoadedGcodeState()
        {
            SelectedSvg = null;
            LoadedGcodeName = null;
            PreviewWidthMm = 0;
            PreviewHeightMm = 0;
            IsGcodeOutOfBounds = false;
            ClearVectorPreview();
            ActiveGcodeLayers.Clear();
            _svgLayerParameters.Clear();
        }

        /// <summary>
        /// Prepares a listed job for display. The facade is told to centre its drawing's bounding
        /// box in the work-area canvas, with the origin at the centre and layer speeds in mm/s.
        /// Layer definitions are extracted before the rows are rebuilt because the Resolve* helpers
        /// read them. The preview and time estimate then use the facade's own file, since the
        /// source was just reset to Original.
        /// </summary>
        private void ApplyLoadedGcodeSelection(SvgModuleFacade facade)
        {
            if (facade is null)
                return;

            RefreshRotaryAxisPreviewState();
            CurrentActiveGCodeSource = ActiveGCodeSource.Original;
            facade.GcodeOffsetStrategy = GcodeOffsetStrategy.CenterBboxInCanvas;
            facade.GcodeCanvasWidthMm = GalvoWorkArea.Instance.WidthMm;
            facade.GcodeCanvasHeightMm = GalvoWorkArea.Instance.HeightMm;
            facade.GcodeCenterAtOrigin = true;
            facade.UseMillimetersPerSecondForLayerSpeed = true;
            
            ExtractLayerMachineParameters(facade);
            LoadedGcodeName = facade.Name;
            RefreshActiveLayerParameters(true);

            GenerateGalvoGcodePreview(facade, GetActiveGCodePath());
            _ = RefreshEstimatedDurationAsync();
            
            // When the transform service is in use, it is bound to this job. Its input is
            // TempGcodePath and its output is a sibling file with _transformed appended, so
            // /jobs/logo.gcode gives /jobs/logo_transformed.gcode. Its centre is recomputed from
            // the new input before any active camera or manual placement is applied again.
            if (CameraExecutionSettings.FileTransform is GCodeTransformService gcodeTransformService)
            {
                var directory = Path.GetDirectoryName(facade.TempGcodePath);
                var fileName = Path.GetFileNameWithoutExtension(facade.TempGcodePath);
                var transformedPath = Path.Combine(
                    directory ?? string.Empty,
                    $"{fileName}_transformed.gcode");
                
                // Vincula os caminhos do g-code no GCodeTransformService
                gcodeTransformService.SetFilePaths(facade.TempGcodePath, transformedPath);
                gcodeTransformService.CalculateAndSetCenter();

                // As for a tiled job, the active camera or manual placement is re-applied.
                if (CameraExecutionSettings.IsCameraActive || CameraExecutionSettings.HasManualTransform)
                    CameraExecutionSettings.ReapplyTransform();
            }
        }

        /// <summary>
        /// An empty or cancelled file choice does nothing. Assigning SelectedSvg hands the loaded
        /// facade to the selection subscription, which applies it when the list contains it. Load
        /// errors open the error dialog.
        /// </summary>
        private async Task LoadGcodeAsync()
        {
            var path = await _gcodeFileDialogService.OpenGcodeFileAsync();
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                var facade = UserGcodeFiles.Instance.LoadGcodeFile(path, MachineType.Galvo);
                facade.ProgressService = _progressService;
                SelectedSvg = facade;
            }
            catch (Exception)
            {
                ErrorDialog.Message = "Erro ao carregar arquivo Trabalho.";
                ErrorDialog.Open();
            }
        }

        /// <summary>
        /// Runs one board action after confirming that a session, galvo controller, connection and
        /// API exist and the status is connected. Returns true only when the action completes. A
        /// reply starting with one of ZMovementWarningPrefixes becomes a warning toast, and any
        /// other exception opens an error dialog naming errorContext; both return false. Callers
        /// chain several calls and stop at the first false.
        /// </summary>
        private async Task<bool> ExecuteWithMachineCheckAsync(
            Func<GalvoApi, IConnection, Task> action,
            string errorContext)
        {
            if (Session == null || Controller == null || Connection == null || Api == null
                || !GalvoMachineStates.IsConnected(Controller.States.CurrentStatus))
            {
                ErrorDialog.Message = "Nenhuma máquina conectada.";
                ErrorDialog.Open();
                return false;
            }

            try
            {
                await action(Api, Connection);
                return true;
            }
            catch (ApiException apiEx) when (IsZMovementWarning(apiEx.ApiMessage))
            {
                WarningToastRequested?.Invoke(apiEx.ApiMessage!);
                return false;
            }
            catch (Exception)
            {
                ErrorDialog.Message = $"Erro ao executar {errorContext}.";
                ErrorDialog.Open();
                return false;
            }
        }

        /// <summary>
        /// Example: the reply "  lim. maximo atingido" is trimmed and matches the "Lim. maximo"
        /// prefix, since case is ignored. Null or blank replies never match.
        /// </summary>
        private static bool IsZMovementWarning(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            var trimmed = message.Trim();
            foreach (var prefix in ZMovementWarningPrefixes)
            {
                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>Lê os parâmetros da placa pra calcular o tempo REAL (DelayPolygon, Velocidade, delays); se falhar, usa os padrões.</summary>
        private async Task<MachineParameters?> TryGetMachineParametersAsync()
        {
            // Returns null when there is no API or the board read throws, so callers fall back to
            // their own defaults instead of failing.
            if (Api == null)
                return null;

            try
            {
                return await Api.GetParametersAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Estimates job time from a G-code file, by default the active path. A caller marking a
        /// different file, such as the per-object camera output, passes that file in. Board timing
        /// values are used when readable; otherwise mark speed falls back to _layerMarkSpeed (100),
        /// travel to 2000 mm/s and every delay to 0. Any failure clears the estimate rather than
        /// leaving a stale one.
        /// </summary>
        private async Task RefreshEstimatedDurationAsync(string? gcodePath = null)
        {
            if (SelectedSvg == null)
            {
                JobTiming.SetEstimatedDuration(null);
                return;
            }

            gcodePath ??= GetActiveGCodePath();
            if (string.IsNullOrWhiteSpace(gcodePath) || !File.Exists(gcodePath))
            {
                JobTiming.SetEstimatedDuration(null);
                return;
            }

            var machineParameters = await TryGetMachineParametersAsync();
            var c = machineParameters?.Controller;
            var gcodeSettings = new GalvoTimingParameters
            {
                DefaultMarkSpeedMmPerSecond = c?.MarkSpeed ?? _layerMarkSpeed,
                TravelSpeedMmPerSecond = c?.LightSpeed ?? 2000f,
                LaserOnDelayMicroseconds = c?.DelayLaserOn ?? 0,
                LaserOffDelayMicroseconds = c?.DelayLaserOff ?? 0,
                PolygonDelayMicroseconds = c?.DelayPolygon ?? 0,
                EndDelayMicroseconds = c?.DelayEnd ?? 0,
            };

            try
            {
                JobTiming.SetEstimatedDuration(_gcodeTimingService.EstimateGalvoFromFile(gcodePath, ActiveGcodeLayers, gcodeSettings));
            }
            catch (Exception)
            {
                JobTiming.SetEstimatedDuration(null);
            }
        }

        /// <summary>
        /// Only Power and MarkSpeed are set, both from the layer fields; every other controller
        /// value keeps its default. QueueGCodeLayersAsync overwrites both values per layer.
        /// </summary>
        private MachineParameters BuildDefaultMachineParameters(MachineParameters? sourceMachineParameters = null)
        {
            // A potência e a velocidade sempre respeitam a tela de camadas (_layerPower/_layerMarkSpeed),
            // nunca os parâmetros da máquina.
            return new MachineParameters
            {
                Controller = new ControllerParameters
                {
                    Power = _layerPower,
                    MarkSpeed = _layerMarkSpeed,
                }
            };
        }

        /// <summary>
        /// Regenerates G-code from an SVG and shows it. This method is async void, so every failure
        /// is caught here and shown in the error dialog; nothing reaches the caller. The static
        /// lock serialises generations and makes RegeneratePreview skip redraws meanwhile. The
        /// offset strategy is Manual here, unlike the centred strategy used for listed jobs, and
        /// the formatter's file is saved before conversion.
        /// </summary>
        public async void SetSvgAsGcodePreview(SvgModuleFacade? facade)
        {
            RefreshRotaryAxisPreviewState();
            SelectedSvg = facade;
            LoadedGcodeName = facade?.Name;
            CurrentActiveGCodeSource = ActiveGCodeSource.Original;

            if (facade is null)
                return;

            await _previewUpdateLock.WaitAsync();
            try
            {
                facade.GcodeOffsetStrategy = GcodeOffsetStrategy.Manual;
                facade.UseMillimetersPerSecondForLayerSpeed = true;
                facade.Formatter.SaveFile();
                facade.ProgressService = _progressService;
                _progressService?.UpdateProgress(0);

                // Yields once after the progress reset, before the conversion starts.
                await Task.Delay(1);

                string result;
                try
                {
                    result = await facade.ConvertSvgToGcode();
                }
                catch (Exception ex)
                {
                    _progressService?.UpdateProgress(0);
                    ErrorDialog.Message = $"Erro ao gerar Trabalho: {ex.Message}";
                    ErrorDialog.Open();
                    return;
                }

                // An empty conversion result is reported as an error, and nothing is published.
                if (result == string.Empty)
                {
                    _progressService?.UpdateProgress(0);
                    ErrorDialog.Message = "Erro ao gerar Trabalho: nenhum conteúdo foi produzido.";
                    ErrorDialog.Open();
                    return;
                }

                // Another call may change SelectedSvg during the await, so the selection is set
                // back to this facade before its results are published.
                if (SelectedSvg != facade)
                    SelectedSvg = facade;

                PublishGeneratedGcode(facade);
            }
            catch (Exception ex)
            {
                _progressService?.UpdateProgress(0);
                ErrorDialog.Message = $"Erro ao gerar Trabalho: {ex.Message}";
                ErrorDialog.Open();
            }
            finally
            {
                _previewUpdateLock.Release();
            }
        }

        // Pós-geração nova de um facade que já tinha Trabalho carregado: recalcula camadas,
        // retargeta o transform e redesenha o preview.
        internal void PublishGeneratedGcode(SvgModuleFacade facade)
        {
            // Layer definitions are extracted first because the row rebuild reads them.
            // Retargeting comes before the rebuild because it sets the active source, which
            // decides the file that the rows, the preview and the estimate read.
            ExtractLayerMachineParameters(facade);
            RetargetTransformToGeneratedGcode(facade);
            RefreshActiveLayerParameters(true);
            GenerateGalvoGcodePreview(facade, GetActiveGCodePath());
            _ = RefreshEstimatedDurationAsync();
            _progressService?.UpdateProgress(100);
            ToastRequested?.Invoke(GeneratedJobToast.Message(facade.Name, facade.TempGcodePath));
        }

        /// <summary>
        /// Points the transform service at the freshly generated file. The source stays Original
        /// unless a new transformed file is produced.
        /// </summary>
        private void RetargetTransformToGeneratedGcode(SvgModuleFacade facade)
        {
            CurrentActiveGCodeSource = ActiveGCodeSource.Original;

            if (CameraExecutionSettings.FileTransform is not GCodeTransformService gcodeTransformService)
                return;

            var sourcePath = facade.TempGcodePath;
            var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
            var fileName = Path.GetFileNameWithoutExtension(sourcePath);
            var transformedPath = Path.Combine(directory, $"{fileName}_transformed.gcode");

            gcodeTransformService.SetFilePaths(sourcePath, transformedPath);
            // Centro zerado: a gravação parte da origem do canvas.
            gcodeTransformService.CenterX = 0;
            gcodeTransformService.CenterY = 0;

            // The old transformed output is deleted, so a file found after ReapplyTransform comes
            // from this run and not from the previous job. If the file is locked or protected, the
            // delete fails quietly and the old file stays.
            try { File.Delete(transformedPath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            if (CameraExecutionSettings.IsCameraActive || CameraExecutionSettings.HasManualTransform)
            {
                CameraExecutionSettings.ReapplyTransform();
                if (File.Exists(transformedPath))
                    CurrentActiveGCodeSource = ActiveGCodeSource.Transformed;
            }
        }

        /// <summary>
        /// The camera settings raise this event; only requests that ask for a preview regeneration
        /// do anything.
        /// </summary>
        private void OnGCodeUpdateRequested(object? sender, GCodeUpdateEventArgs e)
        {
            if (e.ShouldRegeneratePreview)
                RegeneratePreview();
        }

        /// <summary>
        /// Redraws from the transform output after camera or placement changes. It returns early
        /// when no job is shown, the transform service has no output file, or another preview
        /// update holds the lock; Wait(0) never blocks. The rows are refreshed without a forced
        /// rebuild, so unapplied edits survive when the layer count is unchanged. Errors are
        /// swallowed because this runs during live updates.
        /// </summary>
        public void RegeneratePreview()
        {
            if (SelectedSvg == null) return;

            // Reavalia o estado do eixo rotativo
            RefreshRotaryAxisPreviewState();

            if (CameraExecutionSettings.FileTransform is not GCodeTransformService gcodeTransformService)
                return;

            if (string.IsNullOrEmpty(gcodeTransformService.OutputFilePath))
                return;

            if (!File.Exists(gcodeTransformService.OutputFilePath))
                return;

            if (!_previewUpdateLock.Wait(0))
                return;

            try
            {
                CurrentActiveGCodeSource = ActiveGCodeSource.Transformed;
                GenerateGalvoGcodePreview(SelectedSvg, GetActiveGCodePath());
                RefreshActiveLayerParameters(false);
                _ = RefreshEstimatedDurationAsync();
            }
            catch (Exception)
            {
                // Silenciar erros durante atualizações de preview em tempo real
            }
            finally
            {
                _previewUpdateLock.Release();
            }
        }

        /// <summary>
        /// Reads the G-code content, drops hidden layers, builds the vector preview, and updates
        /// the size and the bounds flag. The frame refresher is told that the G-code changed.
        /// </summary>
        private void GenerateGalvoGcodePreview(SvgModuleFacade facade, string? customGcodePath = null)
        {
            // Prioridade de carregamento:
            // 1. customGcodePath fornecido (Ex: transformado em tempo real).
            // 2. TempGcodePath armazenado (FileSystem Read).
            // 3. Conteúdo em memória do facade (fallback).
            string? gcodeContent = facade.Gcode;

            if (!string.IsNullOrEmpty(customGcodePath) && File.Exists(customGcodePath))
            {
                gcodeContent = File.ReadAllText(customGcodePath);
            }
            else if (File.Exists(facade.TempGcodePath))
            {
                gcodeContent = File.ReadAllText(facade.TempGcodePath);
            }

            // Empty content clears the preview and the bounds flag instead of leaving stale data
            // drawn.
            if (string.IsNullOrWhiteSpace(gcodeContent))
            {
                PreviewWidthMm = 0;
                PreviewHeightMm = 0;
                IsGcodeOutOfBounds = false;
                ClearVectorPreview();
                return;
            }

            // Hidden rows in ActiveGcodeLayers are filtered out before parsing, so the drawn size
            // and the bounds check cover only visible layers.
            gcodeContent = _gcodeLayerService.FilterGcodeContentByVisibleLayers(gcodeContent, ActiveGcodeLayers);
            var vectorPreview = GCodeVectorPreview.Build(gcodeContent, facade.GcodeParser, CreateVectorPreviewSettings());
            UpdateVectorPreview(vectorPreview);
            _frameRefresher.NotifyGcodeChangedAsync();

            // The preview size is the drawing's width and height. The bounds test below uses the
            // data extents with 0.5 mm of slack. On a work area 110 mm wide the half width is 55,
            // so a MaxX of 55.4 passes and 55.6 sets IsGcodeOutOfBounds.
            PreviewWidthMm = vectorPreview.DrawingWidthMm;
            PreviewHeightMm = vectorPreview.DrawingHeightMm;

            // Verificar se os limites do g-code excedem a área útil da máquina ativa
            IsGcodeOutOfBounds = vectorPreview.DataMinX < -WorkArea.HalfWidthMm - 0.5
                || vectorPreview.DataMaxX >  WorkArea.HalfWidthMm + 0.5
                || vectorPreview.DataMinY < -WorkArea.HalfHeightMm - 0.5
                || vectorPreview.DataMaxY >  WorkArea.HalfHeightMm + 0.5;
        }

        /// <summary>
        /// Colours follow each segment's SVG order, with its 1-based position as the fallback. A
        /// segment with null geometry is skipped but still uses up its position, so the next
        /// segment keeps its own colour. The canvas editor receives the drawing bounds for
        /// placement.
        /// </summary>
        private void UpdateVectorPreview(GCodeVectorPreviewResult preview)
        {
            VectorPreviewLayerSegments.Clear();

            for (int i = 0; i < preview.LayerSegments.Count; i++)
            {
                var segment = preview.LayerSegments[i];
                if (segment.Geometry is null)
                    continue;

                int order = ResolveSvgOrder(segment.LayerId, i + 1);
                VectorPreviewLayerSegments.Add(new GCodePreviewLayerVisual
                {
                    Geometry = segment.Geometry,
                    Brush = LayerColorPalette.GetBrush(order),
                    StrokeThicknessMm = 0d,
                    LineCap = PenLineCap.Square,
                    MinScreenPx = 1.2d
                });
            }

            LaserTravelPathGeometry = preview.TravelGeometry;
            CanvasEditor.SetDrawingBounds(preview.DrawingBounds);
        }

        /// <summary>
        /// Also hands null bounds to the canvas editor, leaving placement no drawing to act on.
        /// </summary>
        private void ClearVectorPreview()
        {
            VectorPreviewLayerSegments.Clear();
            LaserTravelPathGeometry = null;
            CanvasEditor.SetDrawingBounds(null);
        }

        /// <summary>
        /// Clears _svgLayerParameters and copies the facade formatter's layer list into it. A job
        /// without layers therefore leaves the list empty, and the Resolve* helpers fall back to
        /// G-code data or defaults.
        /// </summary>
        private void ExtractLayerMachineParameters(SvgModuleFacade facade)
        {
            var layers = facade.Formatter.LayerParameters;
            _svgLayerParameters.Clear();

            if (layers == null || layers.Count == 0)
                return;

            _svgLayerParameters.AddRange(layers);
            var summaries = new List<string>();
            foreach (var l in layers)
            {
                var id = string.IsNullOrWhiteSpace(l.Id) ? "(sem id)" : l.Id;
                var potency = l.Potency ?? 0f;
                var velocity = l.Velocity ?? 0;
                summaries.Add($"{id}: P={potency:F1}% V={velocity}");
            }
        }

        /// <summary>
        /// Camera off: the bounds span the whole canvas, centred on the origin. Camera on,
        /// calibration in use and the camera calibrated: fixed bounds of -50 to 50 on both axes.
        /// Any other camera case, including a calibration check that throws, returns the settings
        /// with their default bounds.
        /// </summary>
        private GCodeVectorPreviewSettings CreateVectorPreviewSettings()
        {
            var settings = new GCodeVectorPreviewSettings();

            if (!CameraExecutionSettings.IsCameraActive)
            {
                // Sem câmera: limites do canvas inteiro.
                settings.BoundsMinX = -PreviewHalfCanvasWidthMm;
                settings.BoundsMaxX = PreviewHalfCanvasWidthMm;
                settings.BoundsMinY = -PreviewHalfCanvasHeightMm;
                settings.BoundsMaxY = PreviewHalfCanvasHeightMm;
                return settings;
            }

            if (CameraExecutionSettings.UseCalibration
                && CameraExecutionSettings.CameraService != null
                && CameraExecutionSettings.IsCameraActive)
            {
                try
                {
                    if (CameraExecutionSettings.CameraService.IsCalibrated())
                    {
                        settings.BoundsMinX = -50;
                        settings.BoundsMaxX = 50;
                        settings.BoundsMinY = -50;
                        settings.BoundsMaxY = 50;
                        return settings;
                    }
                }
                catch (Exception)
                {
                }
            }

            return settings;
        }

        /// <summary>
        /// Returns the transform output only when the source is Transformed, the transform service
        /// is in use and its output file exists; otherwise it returns the facade's TempGcodePath. A
        /// missing output also resets the source to Original, so this getter changes state. With no
        /// job selected it returns an empty string.
        /// </summary>
        internal string GetActiveGCodePath()
        {
            if (SelectedSvg == null)
                return string.Empty;

            if (CurrentActiveGCodeSource == ActiveGCodeSource.Transformed 
                && CameraExecutionSettings.FileTransform is GCodeTransformService gcodeTransformService)
            {
                if (!string.IsNullOrEmpty(gcodeTransformService.OutputFilePath)
                    && File.Exists(gcodeTransformService.OutputFilePath))
                {
                    return gcodeTransformService.OutputFilePath;
                }

                CurrentActiveGCodeSource = ActiveGCodeSource.Original;
            }

            return SelectedSvg.TempGcodePath;
        }

        /// <summary>
        /// Reads the active file's layer table and rebuilds the rows, taking names, modes, SVG
        /// order and visibility from the SVG layer copy. Without forceRebuild, a table with the
        /// same non-zero count is left as it is, which keeps unapplied edits. A different count, or
        /// an empty current table, rebuilds anyway. With no job, the rows are cleared.
        /// </summary>
        private void RefreshActiveLayerParameters(bool forceRebuild = false)
        {
            if (SelectedSvg == null)
            {
                ActiveGcodeLayers.Clear();
                return;
            }

            var path = GetActiveGCodePath();
            var items = _gcodeLayerService.ReadLayerParameterSummary(path);

            // Se a quantidade de camadas não mudou, tenta preservar as edições atuais (POTÊNCIA e VELOCIDADE) para evitar piscar a tela
            if (!forceRebuild && ActiveGcodeLayers.Count == items.Count && ActiveGcodeLayers.Count > 0)
            {
                return;
            }

            ActiveGcodeLayers.Clear();

            foreach (var item in items)
            {
                var resolvedSvgOrder = ResolveSvgOrder(item.LayerId, item.Index);

                ActiveGcodeLayers.Add(new GCodeLayerParameterSummary
                {
                    Index = item.Index,
                    SvgOrder = resolvedSvgOrder,
                    LayerId = ResolveLayerDisplayName(item.LayerId, item.Index),
                    LayerMode = ResolveLayerMode(item.LayerId, item.LayerMode, item.Index),
                    PowerPercent = item.PowerPercent,
                    VelocityPercent = item.VelocityPercent,
                    Passes = item.Passes,
                    FillingLineSpacingMm = item.FillingLineSpacingMm,
                    Threshold = item.Threshold,
                    FillAngleDeg = item.FillAngleDeg,
                    FillAngle2Deg = item.FillAngle2Deg,
                    FrequencyKhz = item.FrequencyKhz,
                    QPulseUs = item.QPulseUs,
                    VelocityMinimum = item.VelocityMinimum,
                    VelocityMaximum = item.VelocityMaximum,
                    IsVisible = ResolveLayerVisibility(item.LayerId, item.Index)
                });
            }
        }

        /// <summary>
        /// Lookup order shared by the Resolve* helpers: a trimmed, case-insensitive match of the
        /// G-code layer id against the SVG layer's Id, then against its Name, then the 1-based
        /// position. A layer with no SVG match and no position in range is visible.
        /// </summary>
        private bool ResolveLayerVisibility(string? layerIdFromGcode, int layerIndex)
        {
            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return ResolveLayerVisibilityByIndex(layerIndex);

            var layerByIdSuffix = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id)
                && string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByIdSuffix != null)
                return layerByIdSuffix.IsVisible;

            var layerByName = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name)
                && string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByName != null)
                return layerByName.IsVisible;

            return ResolveLayerVisibilityByIndex(layerIndex);
        }

        /// <summary>
        /// Position 1 maps to _svgLayerParameters[0]. For example, layer 4 with only three SVG
        /// layers falls outside the list and defaults to visible.
        /// </summary>
        private bool ResolveLayerVisibilityByIndex(int layerIndex)
        {
            var parameterIndex = layerIndex - 1;
            if (parameterIndex >= 0 && parameterIndex < _svgLayerParameters.Count)
            {
                return _svgLayerParameters[parameterIndex].IsVisible;
            }
            return true;
        }

        /// <summary>
        /// Visibility changes touch only the row and its matching SVG layer, not the G-code file.
        /// The preview is redrawn and the estimate rerun. Hidden rows are also left out later when
        /// the frame file and the marking queue are built.
        /// </summary>
        private void ToggleLayerVisibility(GCodeLayerParameterSummary? layer)
        {
            if (layer is null)
                return;

            layer.IsVisible = !layer.IsVisible;

            var svgLayer = FindSvgLayer(layer);
            if (svgLayer != null)
            {
                svgLayer.IsVisible = layer.IsVisible;
            }

            if (SelectedSvg != null)
            {
                GenerateGalvoGcodePreview(SelectedSvg, GetActiveGCodePath());
                _ = RefreshEstimatedDurationAsync();
            }
        }

        /// <summary>Reavalia as cores do preview (após mudar a cor de uma camada) sem alterar o G-code.</summary>
        public void RefreshLayerColors()
        {
            // Rebuilding the preview recomputes every brush from the palette, and the G-code is
            // read the same way as before.
            if (SelectedSvg != null)
                GenerateGalvoGcodePreview(SelectedSvg, GetActiveGCodePath());
        }

        /// <summary>
        /// A mode written in the G-code wins. Only GcodeMode.None falls back to the SVG layer found
        /// by id, then name, then position, and to None when nothing matches.
        /// </summary>
        private GCodeCommon.GcodeMode ResolveLayerMode(
            string? layerIdFromGcode,
            GCodeCommon.GcodeMode modeFromGcode,
            int layerIndex)
        {
            if (modeFromGcode != GCodeCommon.GcodeMode.None)
                return modeFromGcode;

            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return ResolveLayerModeByIndex(layerIndex);

            var layerByIdSuffix = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id)
                && string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByIdSuffix != null)
                return layerByIdSuffix.Mode;

            var layerByName = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name)
                && string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByName != null)
                return layerByName.Mode;

            return ResolveLayerModeByIndex(layerIndex);
        }

        /// <summary>
        /// An SVG layer match is used only when its Name is non-blank; otherwise the search
        /// continues. It ends with the name at the same position, or with the G-code's own id.
        /// </summary>
        private string ResolveLayerDisplayName(string? layerIdFromGcode, int layerIndex)
        {
            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return ResolveLayerDisplayNameByIndex(layerIdFromGcode, layerIndex);

            var layerByIdSuffix = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id)
                && string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByIdSuffix != null && !string.IsNullOrWhiteSpace(layerByIdSuffix.Name))
                return layerByIdSuffix.Name;

            var layerByName = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name)
                && string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByName != null && !string.IsNullOrWhiteSpace(layerByName.Name))
                return layerByName.Name;

            return ResolveLayerDisplayNameByIndex(layerIdFromGcode, layerIndex);
        }

        /// <summary>
        /// Returns the SVG layer's DisplayNumber when it is positive, otherwise the G-code
        /// position; for example, a matched layer with DisplayNumber 0 at position 2 gives 2. The
        /// result selects the palette colour and serves as FindSvgLayer's fallback position.
        /// </summary>
        private int ResolveSvgOrder(string? layerIdFromGcode, int layerIndex)
        {
            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return layerIndex;

            var layerByIdSuffix = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id)
                && string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByIdSuffix != null)
                return layerByIdSuffix.DisplayNumber > 0 ? layerByIdSuffix.DisplayNumber : layerIndex;

            var layerByName = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name)
                && string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (layerByName != null)
                return layerByName.DisplayNumber > 0 ? layerByName.DisplayNumber : layerIndex;

            return layerIndex;
        }

        private string ResolveLayerDisplayNameByIndex(string? fallbackLayerId, int layerIndex)
        {
            // layerIndex é 1-based (posição no g-code), mas _svgLayerParameters é 0-based
            // Camada 1 no g-code está em _svgLayerParameters[0]; exige Name não vazio; senão usa o id do g-code.
            var parameterIndex = layerIndex - 1;
            if (parameterIndex >= 0 && parameterIndex < _svgLayerParameters.Count)
            {
                var layer = _svgLayerParameters[parameterIndex];
                if (!string.IsNullOrWhiteSpace(layer.Name))
                    return layer.Name;
            }

            return fallbackLayerId;
        }

        private GCodeCommon.GcodeMode ResolveLayerModeByIndex(int layerIndex)
        {
            // layerIndex é 1-based (posição no g-code), mas _svgLayerParameters é 0-based
            // Camada 1 no g-code está em _svgLayerParameters[0]
            var parameterIndex = layerIndex - 1;
            if (parameterIndex >= 0 && parameterIndex < _svgLayerParameters.Count)
            {
                return _svgLayerParameters[parameterIndex].Mode;
            }

            return GCodeCommon.GcodeMode.None;
        }

        /// <summary>
        /// Pre-fills the dialog with the layout already stored in the job's G-code, so reopening
        /// shows the current grid. A job without a readable file or a stored layout starts at 2
        /// rows, 2 columns and a 5 mm gap.
        /// </summary>
        private void OpenReplicateDialog()
        {
            if (SelectedSvg == null)
                return;

            var gcode = File.Exists(SelectedSvg.TempGcodePath) ? File.ReadAllText(SelectedSvg.TempGcodePath) : null;
            var current = gcode == null ? null : GCodeTiler.ReadLayout(gcode);
            ReplicateDialog.Rows = current?.Rows ?? 2;
            ReplicateDialog.Columns = current?.Columns ?? 2;
            ReplicateDialog.GapMm = current?.GapMm ?? 5.0;
            ReplicateDialog.Open();
        }

        private void ShowReplicateError(string message)
        {
            // O diálogo de replicar já terminou — abrir o de erro não conflita (ao contrário de ToastRequested)
            ErrorDialog.Message = message;
            ErrorDialog.Open();
        }

        /// <summary>
        /// Example: a 2 by 3 grid reports six tiles with totals such as 120.5 x 80 mm, since the
        /// 0.# format drops a zero decimal. A single tile reports the return to the original.
        /// </summary>
        private string DescribeReplicatedGrid(GCodeTileResult result)
        {
            if (result.Layout.TileCount > 1)
                return string.Format(CultureInfo.CurrentCulture, "Trabalho replicado em {0} ladrilhos ({1} x {2}): {3:0.#} x {4:0.#} mm.",
                    result.Layout.TileCount, result.Layout.Rows, result.Layout.Columns, result.TotalWidthMm, result.TotalHeightMm);
            return "Trabalho de volta ao original.";
        }

        /// <summary>
        /// Refused while layer edits are unapplied. After a successful tiling, the transform
        /// service is rebound to the rewritten file and its centre recomputed. An active camera or
        /// manual placement is then applied again; otherwise the source returns to Original. The
        /// rows, preview and estimate are rebuilt from the new file. Reported and thrown failures
        /// both open the error dialog.
        /// </summary>
        private void ReplicateGcodeAsTiles(int rows, int columns, double gapMm)
        {
            var facade = SelectedSvg;
            if (facade == null)
                return;

            if (HasLayerParameterChanges)
            {
                ShowReplicateError("Há alterações de camada ainda não aplicadas. Aplique os parâmetros (ou descarte) antes de replicar em ladrilhos.");
                return;
            }

            try
            {
                var result = facade.ReplicateGcodeAsTiles(rows, columns, gapMm);
                if (!result.Succeeded)
                {
                    ShowReplicateError(GCodeTileMessages.Describe(result.Failure));
                    return;
                }

                // Revincula o transform ao Trabalho replicado e recalcula o centro
                if (CameraExecutionSettings.FileTransform is GCodeTransformService gcodeTransformService)
                {
                    var directory = Path.GetDirectoryName(facade.TempGcodePath) ?? string.Empty;
                    var fileName = Path.GetFileNameWithoutExtension(facade.TempGcodePath);
                    gcodeTransformService.SetFilePaths(facade.TempGcodePath, Path.Combine(directory, $"{fileName}_transformed.gcode"));
                    gcodeTransformService.CalculateAndSetCenter();

                    if (CameraExecutionSettings.IsCameraActive || CameraExecutionSettings.HasManualTransform)
                        CameraExecutionSettings.ReapplyTransform();
                    else
                        CurrentActiveGCodeSource = ActiveGCodeSource.Original;
                }
                else
                {
                    CurrentActiveGCodeSource = ActiveGCodeSource.Original;
                }

                RefreshActiveLayerParameters(true);
                GenerateGalvoGcodePreview(facade, GetActiveGCodePath());
                _ = RefreshEstimatedDurationAsync();
                ToastRequested?.Invoke(DescribeReplicatedGrid(result));
            }
            catch (Exception ex)
            {
                ShowReplicateError($"Erro ao replicar o Trabalho: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the job as shown, transformed file included, to the user's list as a new entry
        /// named after the loaded name or the facade name. A job already in the list only gets a
        /// toast. Assigning the new facade to SelectedSvg runs the listed-job load path, which
        /// rebinds the transform to the new file.
        /// </summary>
        private async Task SaveToGcodeListAsync()
        {
            if (SelectedSvg == null)
                return;

            if (GcodeFiles.Contains(SelectedSvg))
            {
                ToastRequested?.Invoke("Trabalho já está na lista.");
                return;
            }

            var activePath = GetActiveGCodePath();
            if (string.IsNullOrWhiteSpace(activePath) || !File.Exists(activePath))
            {
                ErrorDialog.Message = "Não foi possível salvar: Trabalho ativo não encontrado.";
                ErrorDialog.Open();
                return;
            }

            var displayName = string.IsNullOrWhiteSpace(LoadedGcodeName) ? SelectedSvg.Name : LoadedGcodeName;
            var facade = UserGcodeFiles.Instance.LoadGcodeFile(activePath, MachineType.Galvo, displayName);
            facade.ProgressService = _progressService;
            // The saved entry holds the placement, so it goes back to zero before the entry opens.
            CameraExecutionSettings.Placement = GCodePlacement.Identity;
            SelectedSvg = facade;
            ToastRequested?.Invoke("Trabalho salvo na lista.");
        }

        /// <summary>
        /// Prefers TempModifiedGcodePath when that file exists, otherwise TempGcodePath; the camera
        /// transform output is not what gets exported.
        /// </summary>
        private string GetOriginalGCodePathForSaving()
        {
            if (SelectedSvg == null)
                return string.Empty;

            if (File.Exists(SelectedSvg.TempModifiedGcodePath))
                return SelectedSvg.TempModifiedGcodePath;

            return SelectedSvg.TempGcodePath;
        }

        /// <summary>
        /// Exports the file chosen by GetOriginalGCodePathForSaving, or the facade's in-memory
        /// G-code when that file is gone. The method is async void; the save dialog is awaited here
        /// and its result is not used.
        /// </summary>
        public async void SaveGcode()
        {
            if (SelectedSvg == null)
                return;

            var sourcePath = GetOriginalGCodePathForSaving();
            var gcode = !File.Exists(sourcePath)
                ? SelectedSvg.Gcode ?? string.Empty
                : File.ReadAllText(sourcePath);

            if (string.IsNullOrWhiteSpace(gcode))
            {
                ErrorDialog.Message = "Erro ao gerar Trabalho para salvar.";
                ErrorDialog.Open();
                return;
            }

            var suggestedName = LoadedGcodeName ?? SelectedSvg.Name;
            await _gcodeFileDialogService.SaveGcodeFileAsync(suggestedName, gcode);
        }

        /// <summary>
        /// Each layer is written to TempGcodePath, then to TempModifiedGcodePath when it exists,
        /// then to the active file when that is a third file. A failure in the first two writes
        /// stops the loop with the earlier layers already written; the result of the third write is
        /// not checked.
        /// Returns false when a layer could not be written.
        /// </summary>
        private async Task<bool> ApplyAllLayerParametersAsync()
        {
            // No job or no rows counts as success, so callers carry on.
            if (SelectedSvg == null || ActiveGcodeLayers.Count == 0)
                return true;

            var activePath = GetActiveGCodePath();
            var hasUvParams = MachineFeatures.Instance.SupportsUvLaserParameters;

            foreach (var layer in ActiveGcodeLayers)
            {
                // Values are clamped before writing: power 120 becomes 100 and null becomes 0. A
                // null speed takes VelocityMinimum, and any speed is held within the row's minimum
                // and maximum. On UV-capable machines the frequency defaults to 30 kHz within 20
                // to 150, and the Q pulse defaults to 5 us, held between 0.05 and the limit
                // MaxQPulseUsAt gives for that frequency.
                var potency = Math.Clamp(layer.PowerPercent ?? 0, 0f, 100f);
                var velocity = Math.Clamp(layer.VelocityPercent ?? layer.VelocityMinimum, layer.VelocityMinimum, layer.VelocityMaximum);
                var frequencyKhz = hasUvParams
                    ? (float?)Math.Clamp(layer.FrequencyKhz ?? 30f, 20f, 150f)
                    : null;
                var qPulseUs = hasUvParams
                    ? (float?)Math.Clamp(
                        layer.QPulseUs ?? 5f,
                        0.05f,
                        SvgFormatter.LayerParameters.MaxQPulseUsAt(frequencyKhz ?? 30f))
                    : null;

                if (!_gcodeLayerService.UpdateLayerParameters(SelectedSvg.TempGcodePath, layer.Index, potency, velocity, false, frequencyKhz, qPulseUs))
                {
                    ErrorDialog.Message = $"Não foi possível atualizar a camada {layer.LayerId}.";
                    ErrorDialog.Open();
                    return false;
                }

                // Mantém o arquivo original em sincronia para que futuras transformações partam da versão atualizada
                if (File.Exists(SelectedSvg.TempModifiedGcodePath)
                    && !_gcodeLayerService.UpdateLayerParameters(SelectedSvg.TempModifiedGcodePath, layer.Index, potency, velocity, false, frequencyKhz, qPulseUs))
                {
                    ErrorDialog.Message = $"Não foi possível atualizar a camada {layer.LayerId} no Trabalho original.";
                    ErrorDialog.Open();
                    return false;
                }

                if (!string.IsNullOrEmpty(activePath) && activePath != SelectedSvg.TempGcodePath
                    && activePath != SelectedSvg.TempModifiedGcodePath && File.Exists(activePath))
                {
                    _gcodeLayerService.UpdateLayerParameters(activePath, layer.Index, potency, velocity, false, frequencyKhz, qPulseUs);
                }

                // The clamped values are written back to the row, so the table shows what the
                // files now hold.
                layer.PowerPercent = potency;
                layer.VelocityPercent = velocity;
                if (hasUvParams)
                {
                    layer.FrequencyKhz = frequencyKhz;
                    layer.QPulseUs = qPulseUs;
                }

            }

            // The rows are rebuilt from the file after all writes, then the estimate is rerun with
            // the new speeds.
            RefreshActiveLayerParameters(true);
            await RefreshEstimatedDurationAsync();
            ToastRequested?.Invoke("Parâmetros de todas as camadas atualizados.");
            return true;
        }

        /// <summary>Propaga os parâmetros da UI para o _svgLayerParameters, casando pelo nome e usando ordem como fallback</summary>
        private void UpdateSvgLayerParameters(GCodeLayerParameterSummary layer)
        {
            // Copies a row's power and speed into its SVG layer, found by name or id, otherwise by
            // SVG order. If nothing matches, nothing changes.
            var svgLayer = FindSvgLayer(layer);
            if (svgLayer == null)
                return;

            svgLayer.Potency = layer.PowerPercent;
            svgLayer.Velocity = layer.VelocityPercent;
        }

        /// <summary>
        /// Matches the row's LayerId, which holds the resolved display name, against each SVG
        /// layer's Name or Id, trimmed and ignoring case. With no match, SvgOrder 3 falls back to
        /// _svgLayerParameters[2], and an order out of range gives null.
        /// </summary>
        private SvgFormatter.LayerParameters? FindSvgLayer(GCodeLayerParameterSummary layer)
        {
            var byName = _svgLayerParameters.Find(svgLayer =>
                (!string.IsNullOrWhiteSpace(svgLayer.Name) && string.Equals(svgLayer.Name.Trim(), layer.LayerId.Trim(), StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(svgLayer.Id) && string.Equals(svgLayer.Id.Trim(), layer.LayerId.Trim(), StringComparison.OrdinalIgnoreCase)));

            if (byName != null)
                return byName;

            int fallbackIndex = layer.SvgOrder - 1;
            return fallbackIndex >= 0 && fallbackIndex < _svgLayerParameters.Count
                ? _svgLayerParameters[fallbackIndex]
                : null;
        }

        /// <summary>
        /// Both jogs run as exclusive machine commands and move by SliderValue millimetres in their
        /// direction.
        /// </summary>
        private Task JogUpAsync()
        {
            return RunMachineCommandWithProgressAsync(() =>
                ExecuteWithMachineCheckAsync(async (api, conn) =>
                {
                    await MoveZWithWarningAsync(api, "up");
                }, "JogUp"));
        }

        private Task JogDownAsync()
        {
            return RunMachineCommandWithProgressAsync(() =>
                ExecuteWithMachineCheckAsync(async (api, conn) =>
                {
                    await MoveZWithWarningAsync(api, "down");
                }, "JogDown"));
        }

        /// <summary>
        /// The reply's position, when present, is shown at once, and a board warning becomes a
        /// toast. The Z status read afterwards replaces the shown position when it succeeds.
        /// </summary>
        private async Task MoveZWithWarningAsync(GalvoApi api, string direction)
        {
            var response = await api.MoveZAsync(direction, SliderValue);
            if (response?.PositionMm is double position)
                ApplyZPosition(position);
            if (!string.IsNullOrWhiteSpace(response?.Warning))
                WarningToastRequested?.Invoke(response.Warning!);
            await RefreshZPositionAsync(api);
        }

        /// <summary>
        /// Shows 0 right after homing, then replaces it with the board's reported position when the
        /// read succeeds.
        /// </summary>
        private Task StartHomingAsync()
        {
            return RunMachineCommandWithProgressAsync(() =>
                ExecuteWithMachineCheckAsync(async (api, conn) =>
                {
                    await api.HomeZAsync();
                    ApplyZPosition(0d);
                    await RefreshZPositionAsync(api);
                }, "Homing"));
        }

        private Task SetFocusCurrentAsync()
        {
            return RunMachineCommandWithProgressAsync(() =>
                ExecuteWithMachineCheckAsync(async (api, conn) =>
                {
                    await api.SetFocusCurrentAsync();
                    await RefreshZPositionAsync(api);
                }, "Ajustar foco"));
        }

        /// <summary>
        /// The thickness is clamped, written back to the field and saved to the user settings
        /// before the command runs. It therefore persists even when no machine is connected or the
        /// command is skipped.
        /// </summary>
        private async Task AutoFocusAsync()
        {
            var thickness = PieceThicknessMm ?? 0m;
            thickness = Math.Clamp(thickness, 0m, 241m);
            PieceThicknessMm = thickness;

            // Espessura em mm para o auto foco
            double thicknessValue = decimal.ToDouble(thickness);
            
            // Salva a espessura na configuração do sistema para persistência
            Globals.GCodeSettingsOf(DorleLix.Modules.Shared.Services.Machine.Utils.Enums.MachineType.Galvo).GalvoPieceThicknessMm = thicknessValue;
            SettingsManager.Instance.Save(Globals.UserSettings);

            await RunMachineCommandWithProgressAsync(async () =>
            {
                await ExecuteWithMachineCheckAsync(async (api, conn) =>
                {
                    await api.AutoFocusZAsync(thicknessValue);
                    await RefreshZPositionAsync(api);
                }, "Auto foco");
            });
        }

        /// <summary>
        /// Read failures are ignored, so the last shown position stays.
        /// </summary>
        private async Task RefreshZPositionAsync(GalvoApi api)
        {
            try
            {
                var zStatus = await api.GetZStatusAsync();
                if (zStatus?.PositionMm is double position)
                    ApplyZPosition(position);
            }
            catch (Exception)
            {
                // Ignora falhas na leitura da posição Z
            }
        }

        /// <summary>
        /// Two decimals in the current culture: 3.5 shows as "Z: 3.50 mm" with a dot separator.
        /// </summary>
        private void ApplyZPosition(double positionMm)
        {
            CurrentZPositionText = $"Z: {positionMm:0.00} mm";
        }

        /// <summary>
        /// Not wrapped in RunMachineCommandWithProgressAsync, so it runs even while another command
        /// holds the flag. The frame and the job timer stop first. The pending speed write is
        /// awaited before the cancel flag is set and the conveyor token cancelled, so the stop
        /// commands that follow come after that write. The conveyor is stopped only when the belt
        /// is active and controlled.
        /// </summary>
        public async void CancelJob()
        {
            // Parar animação ANTES de cancelar qualquer coisa
            _frameRefresher.Stop();
            JobTiming.Cancel();

            // Primeiro: aguarda a atualização pendente de velocidade da esteira
            await WaitForPendingConveyorSpeedUpdateAsync();

            // Segundo: cancela tudo
            _cancelRequestedByUser = true;
            _conveyorCts?.Cancel();

            await ExecuteWithMachineCheckAsync((api, conn) => api.StopExecutionAsync(), "CancelJob");
            if (CameraExecutionSettings.BeltActive && ControlsConveyor)
                await ExecuteWithMachineCheckAsync((api, conn) => api.StopConveyorAsync(), "StopConveyorCancel");
            
            // Quando câmera ou esteira estão ativas, estacionar o pointer para não terminar no último objeto/borda.
            if (CameraExecutionSettings.BeltActive || CameraExecutionSettings.IsCameraActive)
                await ParkPointerAsync();

            IsConveyorRunning = false;
        }

        /// <summary>
        /// No API gives an unknown status, and a failed query gives a failed status.
        /// </summary>
        private async Task RefreshConveyorCommunicationStatusAsync(IGalvoApi? api)
        {
            if (api == null)
            {
                SetConveyorCommunicationUnknown();
                return;
            }

            try
            {
                ApplyConveyorCommunicationStatus(await api.GetConveyorStatusAsync());
            }
            catch (Exception)
            {
                SetConveyorCommunicationFailed();
            }
        }

        /// <summary>
        /// A non-null Running value updates the running flag first. Bluetooth wins: a status with
        /// CommunicationOkBle is ready over Bluetooth even if ControlOk is also set. Otherwise
        /// ControlOk is ready, labelled "2 pinos" when the transport is "2pins" in any case and
        /// "Fallback" for other transports. Anything else is failed, keeping "BT sem comunicação"
        /// when the board reports that.
        /// </summary>
        private void ApplyConveyorCommunicationStatus(ConveyorStatusResponse? status)
        {
            if (status == null)
            {
                SetConveyorCommunicationFailed();
                return;
            }

            if (status.Running.HasValue)
                IsConveyorRunning = status.Running.Value;

            if (status.CommunicationOkBle)
            {
                SetConveyorCommunication(true, "Bluetooth");
                return;
            }

            if (status.ControlOk)
            {
                SetConveyorCommunication(true,
                    string.Equals(status.Transport, "2pins", StringComparison.OrdinalIgnoreCase)
                        ? "2 pinos"
                        : "Fallback");
                return;
            }

            SetConveyorCommunicationFailed(status.Message == "BT sem comunicação" ? "BT sem comunicação" : "Sem resposta");
        }

        private void SetConveyorCommunicationFailed(string text = "Sem resposta")
        {
            SetConveyorCommunication(false, text);
        }

        private void SetConveyorCommunicationUnknown()
        {
            SetConveyorCommunication(false, "Não verificada");
        }

        /// <summary>
        /// The only place that sets the two conveyor link properties, so the text and the readiness
        /// change together.
        /// </summary>
        private void SetConveyorCommunication(bool isReady, string text)
        {
            IsConveyorCommunicationReady = isReady;
            ConveyorCommunicationStatusText = text;
        }

        /// <summary>
        /// Returns at once while another command runs. The pending speed is sent before the start,
        /// so the belt starts at the chosen speed. A failure at either step marks the link as
        /// failed and leaves the running flag unset.
        /// </summary>
        private async Task StartConveyorMotorAsync()
        {
            if (IsMachineCommandInProgress)
                return;

            await RunMachineCommandWithProgressAsync(async () =>
            {
                await WaitForPendingConveyorSpeedUpdateAsync();

                _cancelRequestedByUser = false;
                
                var startManualSuccess = await ExecuteWithMachineCheckAsync(async (api, conn) =>
                {
                    await ApplyPendingConveyorSpeedAsync(api);
                    await api.StartConveyorAsync();
                }, "Ligar esteira");

                if (!startManualSuccess)
                {
                    SetConveyorCommunicationFailed();
                    return;
                }

                IsConveyorRunning = true;
                await RefreshConveyorCommunicationStatusAsync(Api);
                ToastRequested?.Invoke("Esteira ligada.");
            });
        }

        /// <summary>
        /// Runs outside the exclusive command wrapper, so the belt can be stopped during a conveyor
        /// run. The cancel flag and the token end the run loop before the stop command is sent. On
        /// success the status is queried again and the panel's conveyor status is reset.
        /// </summary>
        private async Task StopConveyorMotorAsync()
        {
            await WaitForPendingConveyorSpeedUpdateAsync();
            
            _cancelRequestedByUser = true;
            _conveyorCts?.Cancel();

            var stopManualSuccess = await ExecuteWithMachineCheckAsync(async (api, conn) =>
            {
                await api.StopConveyorAsync();
            }, "Desligar esteira");

            if (!stopManualSuccess)
            {
                SetConveyorCommunicationFailed();
                return;
            }

            IsConveyorRunning = false;
            await RefreshConveyorCommunicationStatusAsync(Api);

            CameraExecutionSettings.ResetConveyorStatus();
            ToastRequested?.Invoke("Esteira desligada.");
        }

        /// <summary>
        /// Camera-driven conveyor run: ConveyorService gets ConveyorQuantityToRun and this run's
        /// token and hands tracked objects to the executor below, which marks each one. The whole
        /// run holds the exclusive command flag. StopConveyorMotorAsync, CancelJob and
        /// StopCurrentOperationAsync do not take that flag, so they can end the run.
        /// </summary>
        public async Task StartConveyorAsync()
        {
            await WaitForPendingConveyorSpeedUpdateAsync();

            await RunMachineCommandWithProgressAsync(async () =>
            {
                _cancelRequestedByUser = false;
                var cts = new CancellationTokenSource();

                try
                {
                    // Published so that the cancel paths can cancel this run.
                    _conveyorCts = cts;

                    try
                    {
                        var api = Api;
                        if (Session == null || Controller == null || Connection == null || api == null
                            || !GalvoMachineStates.IsConnected(Controller.States.CurrentStatus))
                        {
                            SetConveyorCommunicationFailed();
                            ErrorDialog.Message = "Nenhuma máquina conectada.";
                            ErrorDialog.Open();
                            return;
                        }

                        if (SelectedSvg == null)
                        {
                            ErrorDialog.Message = "Nenhum g-code selecionado.";
                            ErrorDialog.Open();
                            return;
                        }

                        var tracking = new CameraTrackingProvider(CameraExecutionSettings.TrackingService);
                        var objectValidator = CreateConveyorObjectValidator();

                        var executor = new FuncMarkingExecutor(async obj =>
                        {
                            // Each object first checks the cancel flag, then gets its own
                            // transformed file. A missing output, or a drawing outside the work
                            // area, skips the object before anything reaches the board.
                            if (_cancelRequestedByUser)
                                return false;

                            var gcodePath = CameraExecutionSettings.TransformCurrentObjectAndGetGCodePath(obj);
                            if (string.IsNullOrEmpty(gcodePath))
                                return false;

                            if (!FitsInWorkArea(gcodePath))
                                return false;

                            await RefreshEstimatedDurationAsync(gcodePath);

                            if (!await QueueGCodeLayersAsync(gcodePath))
                                return false;

                            // Pausa a detecção da câmera enquanto grava.
                            CameraExecutionSettings.CameraService.PauseDetection();
                            // Detection is paused only while marking. The finally resumes it and
                            // parks the pointer even when marking throws.
                            try
                            {
                                await MarkAllQueuedAsync();
                            }
                            finally
                            {
                                CameraExecutionSettings.CameraService.ResumeDetection();
                                await ParkPointerAsync();
                            }

                            return true;
                        });

                        // The settle delay, stabilisation timeout, stable frame count and centroid
                        // drift are passed as getters, read from the execution settings whenever
                        // ConveyorService calls them.
                        var conveyorService = new ConveyorService(
                            CreateConveyorController(api),
                            tracking,
                            executor,
                            objectValidator,
                            () => CameraExecutionSettings.ConveyorInitialSettleDelayMs,
                            () => CameraExecutionSettings.ConveyorStabilizationTimeoutMs,
                            () => CameraExecutionSettings.ConveyorStableFrameCount,
                            () => CameraExecutionSettings.ConveyorMaxStableCentroidDriftPx
                        );

                        // Status callbacks may come from outside the UI thread, so they are
                        // marshalled to it; the returned task is not awaited.
                        conveyorService.OnStatusChanged = status =>
                        {
                            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                CameraExecutionSettings.UpdateConveyorStatus(status));
                        };

                        // Cancellation ends the run quietly. Any other exception marks the link as
                        // failed and opens the error dialog. In both cases the panel's status is
                        // reset and the tracking provider disposed afterwards.
                        try
                        {
                            await conveyorService.ExecuteAsync(CameraExecutionSettings.ConveyorQuantityToRun, cts.Token);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            SetConveyorCommunicationFailed();
                            ErrorDialog.Message = "Erro ao executar esteira. Verifique se a máquina está conectada.";
                            ErrorDialog.Open();
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                            () => CameraExecutionSettings.ResetConveyorStatus());

                        tracking.Dispose();
                    }
                    finally
                    {
                        IsConveyorRunning = false;

                        // A newer run may already have replaced the field, so it is cleared only
                        // while it still holds this run's source. The outer finally disposes the
                        // source itself.
                        if (_conveyorCts == cts)
                            _conveyorCts = null;
                    }
                }
                finally
                {
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// Frames the active job with the Light outline. The method is async void. Any running
        /// operation is stopped and awaited first, and when the belt is active the conveyor light
        /// runs instead. The board then gets the layer-default parameters, the visible-layer frame
        /// file and the light command, in that order. Only a successful light starts the frame
        /// refresher with that target.
        /// </summary>
        public async void Light()
        {
            // Para apenas operações em execução (refresh, esteira)
            // sem desconectar a máquina, para não interferir no preview da câmera
            await StopCurrentOperationAsync();

            if (CameraExecutionSettings.BeltActive)
            {
                await StartConveyorLightAsync();
                return;
            }

            await RunMachineCommandWithProgressAsync(async () =>
            {
            _cancelRequestedByUser = false;

            if (SelectedSvg == null)
            {
                ErrorDialog.Message = "Nenhum g-code para executar Light.";
                ErrorDialog.Open();
                return;
            }

            string gcodePath = GetActiveGCodePath();
            if (string.IsNullOrEmpty(gcodePath) || !File.Exists(gcodePath))
            {
                ErrorDialog.Message = "Arquivo Trabalho não encontrado para Light.";
                ErrorDialog.Open();
                return;
            }

            // The frame target may point to a separate visible-layers file rather than the active
            // path checked above. A null target reuses the not-found message.
            if (PrepareFrameTarget() is not GalvoFrameTarget frame)
            {
                ErrorDialog.Message = "Arquivo Trabalho não encontrado para Light.";
                ErrorDialog.Open();
                return;
            }

            var machineParameters = await TryGetMachineParametersAsync();
            var machineParametersForLight = BuildDefaultMachineParameters(machineParameters);
            var setParametersSuccess = await ExecuteWithMachineCheckAsync(async (api, conn) =>
            {
                await api.SetParametersAsync(machineParametersForLight);
            }, "SetParameters Light");
            if (!setParametersSuccess)
            {
                return;
            }

            var setGCodePathSuccess = await ExecuteWithMachineCheckAsync(async (api, conn) =>
            {
                await api.SetGCodePathAsync(frame.Path);
            }, "SetGCodePath Light");
            if (!setGCodePathSuccess)
            {
                return;
            }

            var lightSuccess = await ExecuteWithMachineCheckAsync(async (api, conn) =>
            {
                await api.ExecuteLightAsync();
            }, "Light");

            if (lightSuccess)
            {
                _frameRefresher.Started(frame);
            }
            });
        }

        /// <summary>Prepara o arquivo de frame (só camadas visíveis) e retorna o alvo de frame;
        /// null se não há arquivo utilizável.</summary>
        private GalvoFrameTarget? PrepareFrameTarget()
        {
            // Writes a copy holding only visible layers when the layer service decides one is
            // needed, and returns a target for whichever file results. File-system errors give
            // null; other exceptions propagate.
            if (SelectedSvg == null) return null;

            var path = GetActiveGCodePath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            try
            {
                // Só as camadas visíveis entram no frame.
                path = _gcodeLayerService.WriteVisibleLayersGcodeIfNeeded(path, ActiveGcodeLayers);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }

            return GalvoFrameTarget.FromFile(path);
        }

        /// <summary>
        /// Called by the frame refresher to resend the frame: stop, load the new path, light again.
        /// When disconnected it returns false without touching the board.
        /// </summary>
        private async Task<bool> RestartFrameAsync(string gcodePath)
        {
            var api = Api;
            if (api == null || Controller == null || !GalvoMachineStates.IsConnected(Controller.States.CurrentStatus))
                return false;

            await api.StopExecutionAsync();
            await api.SetGCodePathAsync(gcodePath);
            await api.ExecuteLightAsync();
            return true;
        }

        /// <summary>
        /// Stops whatever the board runs; without an API it does nothing.
        /// </summary>
        private async Task StopFrameOnMachineAsync()
        {
            var api = Api;
            if (api != null) await api.StopExecutionAsync();
        }

        /// <summary>
        /// Conveyor version of Light: each tracked object is framed for five seconds at its
        /// transformed position, then stopped. It follows StartConveyorAsync's structure for the
        /// token, the running flag and the cleanup.
        /// </summary>
        public async Task StartConveyorLightAsync()
        {
            // Aguarda a atualização pendente de velocidade da esteira antes do light.
            await WaitForPendingConveyorSpeedUpdateAsync();

            await RunMachineCommandWithProgressAsync(async () =>
            {
                _cancelRequestedByUser = false;
                var cts = new CancellationTokenSource();

                try
                {
                    _conveyorCts = cts;
                    try
                    {
                        var api = Api;

                        if (Session == null || Controller == null || Connection == null || api == null
                            || !GalvoMachineStates.IsConnected(Controller.States.CurrentStatus))
                        {
                            SetConveyorCommunicationFailed();
                            ErrorDialog.Message = "Nenhuma máquina conectada.";
                            ErrorDialog.Open();
                            return;
                        }

                        if (SelectedSvg == null)
                        {
                            ErrorDialog.Message = "Nenhum g-code selecionado.";
                            ErrorDialog.Open();
                            return;
                        }

                        var tracking = new CameraTrackingProvider(CameraExecutionSettings.TrackingService);
                        var objectValidator = CreateConveyorObjectValidator();

                        var executor = new FuncMarkingExecutor(async obj =>
                        {
                            // Cancel imediato: antes de aplicar parâmetros nesse objeto
                            // Nada pra desfazer, a placa nem foi tocada ainda
                            if (_cancelRequestedByUser)
                                return false;

                            var gcodePath = CameraExecutionSettings.TransformCurrentObjectAndGetGCodePath(obj);
                            if (string.IsNullOrEmpty(gcodePath))
                                return false;

                            var machineParameters = await TryGetMachineParametersAsync();
                            var machineParametersForLight = BuildDefaultMachineParameters(machineParameters);
                            var setParametersSuccess = await ExecuteWithMachineCheckAsync(async (api, conn) =>
                            {
                                await api.SetParametersAsync(machineParametersForLight);
                            }, "SetParameters Light Conveyor");
                            if (!setParametersSuccess)
                            {
                                return false;
                            }

                            var setGCodePathSuccess = await ExecuteWithMachineCheckAsync(async (api, conn) =>
                            {
                                await api.SetGCodePathAsync(gcodePath);
                            }, "SetGCodePath Light Conveyor");
                            if (!setGCodePathSuccess)
                            {
                                return false;
                            }

                            // Preview da câmera pausa enquanto o Light gira, e retoma assim que
                            // o Light pausa outra vez — mesma lógica dos outros pontos de gravação
                            CameraExecutionSettings.CameraService.PauseDetection();
                            try
                            {
                                // The light's own success is not checked; the wait and the stop
                                // follow in any case.
                                await ExecuteWithMachineCheckAsync(async (api, conn) =>
                                {
                                    await api.ExecuteLightAsync();
                                }, "Light Conveyor");

                                try
                                {
                                    // The run's token cuts the five-second frame short. Returning
                                    // false in that case still passes through the finally, so
                                    // detection resumes and the pointer parks.
                                    await Task.Delay(5000, cts.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    return false;
                                }

                                await ExecuteWithMachineCheckAsync(async (api, conn) =>
                                {
                                    await api.StopExecutionAsync();
                                }, "StopLight Conveyor");
                            }
                            finally
                            {
                                CameraExecutionSettings.CameraService.ResumeDetection();
                                await ParkPointerAsync();
                            }

                            return true;
                        });

                        var conveyorService = new ConveyorService(
                            CreateConveyorController(api),
                            tracking,
                            executor,
                            objectValidator,
                            () => CameraExecutionSettings.ConveyorInitialSettleDelayMs,
                            () => CameraExecutionSettings.ConveyorStabilizationTimeoutMs,
                            () => CameraExecutionSettings.ConveyorStableFrameCount,
                            () => CameraExecutionSettings.ConveyorMaxStableCentroidDriftPx
                        );

                        conveyorService.OnStatusChanged = status =>
                        {
                            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                CameraExecutionSettings.UpdateConveyorStatus(status));
                        };

                        try
                        {
                            await conveyorService.ExecuteAsync(CameraExecutionSettings.ConveyorQuantityToRun, cts.Token);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            SetConveyorCommunicationFailed();
                            ErrorDialog.Message = "Erro ao executar esteira. Verifique se a máquina está conectada.";
                            ErrorDialog.Open();
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                            () => CameraExecutionSettings.ResetConveyorStatus());

                        tracking.Dispose();
                    }
                    finally
                    {
                        IsConveyorRunning = false;

                        if (_conveyorCts == cts)
                            _conveyorCts = null;
                    }
                }
                finally
                {
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// With no pending edits, sending goes ahead. Sim applies every row and continues only if
        /// every write succeeds, then clears the pending flag. Nao sends the job as it is on disk.
        /// Cancelar, or closing the dialog, aborts.
        /// </summary>
        private async Task<bool> ConfirmLayerParametersBeforeSendAsync()
        {
            if (!HasLayerParameterChanges)
                return true;

            var result = await LayerParametersOutdatedDialog.OpenAsync();
            switch (result)
            {
                case PopupDialogResult.Sim:
                    if (!await ApplyAllLayerParametersAsync())
                        return false;
                    HasLayerParameterChanges = false;
                    return true;
                case PopupDialogResult.Nao:
                    return true;
                default: // Cancelar
                    return false;
            }
        }
        
        /// <summary>
        /// Marks the active job. The method is async void. Layer edits are confirmed first, then
        /// any running operation is stopped and awaited, and when the belt is active the conveyor
        /// job runs instead. The marked file is the active path, or the per-object transform when
        /// the camera positions the marking. It must fit the work area before its layers are queued
        /// and marked.
        /// </summary>
        public async void DueIt()
        {
            if (!await ConfirmLayerParametersBeforeSendAsync())
                return;

            // Para apenas operações em execução (refresh, esteira)
            // sem desconectar a máquina, para não interferir no preview da câmera
            await StopCurrentOperationAsync();

            if (CameraExecutionSettings.BeltActive)
            {
                await StartConveyorAsync();
                return;
            }

            await RunMachineCommandWithProgressAsync(async () =>
            {
                _cancelRequestedByUser = false;

                if (SelectedSvg == null)
                {
                    ErrorDialog.Message = "Nenhum g-code para enviar.";
                    ErrorDialog.Open();
                    return;
                }

                string gcodePathToExecute = GetActiveGCodePath();
                if (string.IsNullOrEmpty(gcodePathToExecute) || !File.Exists(gcodePathToExecute))
                {
                    ErrorDialog.Message = "Arquivo Trabalho não encontrado.";
                    ErrorDialog.Open();
                    return;
                }

                // When the camera positions the marking, the tracked object's transform replaces
                // the active path. If no object is detected, the job aborts with a dialog.
                if (CameraExecutionSettings.PositionsMarkingByCamera)
                {
                    var trackedGcodePath = CameraExecutionSettings.TransformCurrentObjectAndGetGCodePath();
                    if (string.IsNullOrEmpty(trackedGcodePath))
                    {
                        ErrorDialog.Message = "Não foi possível posicionar a gravação sobre o objeto. Confira se o objeto alvo está sendo detectado/na área de trabalho.";
                        ErrorDialog.Open();
                        return;
                    }

                    gcodePathToExecute = trackedGcodePath;
                }

                if (!FitsInWorkArea(gcodePathToExecute))
                {
                    ErrorDialog.Message = $"A gravação ficou fora da área útil da máquina ({WorkArea.Label}). Reposicione a peça ou o desenho.";
                    ErrorDialog.Open();
                    return;
                }

                await RefreshEstimatedDurationAsync(gcodePathToExecute);

                if (!await QueueGCodeLayersAsync(gcodePathToExecute))
                    return;

                await MarkAllQueuedAsync();

                // Com a câmera ativa, estaciona o ponteiro ao final da gravação.
                if (CameraExecutionSettings.IsCameraActive)
                {
                    await ParkPointerAsync();
                }
            });
        }

        /// <summary>
        /// Exclusive runner for board commands: a second call made while one runs returns at once
        /// without running its action. The completion source is created before the action and
        /// resolved in the finally, so anyone awaiting _machineCommandDone resumes only after the
        /// flag is cleared. RunContinuationsAsynchronously keeps those waiters from running inside
        /// this finally.
        /// </summary>
        private async Task RunMachineCommandWithProgressAsync(Func<Task> action)
        {
            if (IsMachineCommandInProgress)
                return;

            IsMachineCommandInProgress = true;
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _machineCommandDone = done.Task;
            try
            {
                await action();
            }
            finally
            {
                IsMachineCommandInProgress = false;
                done.TrySetResult(true);
            }
        }

        /// <summary>Confere se o g-code ainda cabe na área útil da máquina ativa (sem erro se o arquivo não tem sinal)</summary>
        private bool FitsInWorkArea(string gcodePath)
        {
            // Uses the same 0.5 mm slack as the preview bounds: on a 110 mm wide area, marks may
            // span x = -55.5 to 55.5, and a maxX of 56 fails. When no marking bounds can be read,
            // the file passes.
            if (!GCodeTransformService.TryGetMarkingBounds(gcodePath, out float minX, out float maxX, out float minY, out float maxY))
                return true;

            return minX >= -WorkArea.HalfWidthMm - 0.5f && maxX <= WorkArea.HalfWidthMm + 0.5f &&
                   minY >= -WorkArea.HalfHeightMm - 0.5f && maxY <= WorkArea.HalfHeightMm + 0.5f;
        }
        
        /// <summary>
        /// Builds one queue item per visible layer from the file and the SVG layer data, using the
        /// layer fields as defaults. The board queue is cleared first, so it holds only this job's
        /// layers. Each item carries its own power and speed. On UV-capable machines power is sent
        /// as null, and frequency and Q pulse default to 30 kHz and 5 us.
        /// </summary>
        private async Task<bool> QueueGCodeLayersAsync(string gcodePath)
        {
            var machineParameters = await TryGetMachineParametersAsync();

            // Cada camada usa a potência/velocidade da tela de layers, não a da máquina.
            var machineParamsSource = machineParameters;

            // Filtra camadas conforme a marcação IsVisible (Eye) na list de Layers.
            // Marcadas como invisíveis são puladas — não chegam à placa.
            var layerItems = _gcodeLayerService.BuildLayerQueueItems(
                gcodePath, _svgLayerParameters, _layerPower, _layerMarkSpeed,
                ActiveGcodeLayers);

            var queueSuccess = await ExecuteWithMachineCheckAsync((api, conn) =>
            {
                api.ClearFilesToMarkQueue();
                foreach (var queueItem in layerItems)
                {
                    var machineParametersForLayer = BuildDefaultMachineParameters(machineParamsSource);
                    machineParametersForLayer.Controller.Power = queueItem.PowerPercent;
                    machineParametersForLayer.Controller.MarkSpeed = queueItem.MarkSpeed;

                    if (MachineFeatures.Instance.SupportsUvLaserParameters)
                    {
                        machineParametersForLayer.Controller.Power = null;
                        machineParametersForLayer.Controller.Frequency = queueItem.FrequencyKhz ?? 30f;
                        machineParametersForLayer.Controller.QPulseUs = queueItem.QPulseUs ?? 5f;
                    }

                    api.AddFileToMarkQueue(queueItem.FilePath, "", machineParametersForLayer);
                }
                return Task.CompletedTask;
            }, "QueueLayeredFiles");

            return queueSuccess;
        }
        
        /// <summary>
        /// Marks queued layers one at a time until the queue empties, checking the cancel flag
        /// between layers. There are three outcomes. A user cancel stops the timer and reports the
        /// time elapsed so far. A failure or a disconnection stops the timer and leaves the
        /// previous message. A full run completes the timer and reports its duration.
        /// </summary>
        private async Task MarkAllQueuedAsync()
        {
            var startedAt = DateTime.UtcNow;
            var completed = false;
            
            JobTiming.StartNewJob();


            await ExecuteWithMachineCheckAsync(async (api, conn) =>
            {
                while (!api.IsFilesToMarkQueueEmpty())
                {
                    if (_cancelRequestedByUser)
                        return;

                    await api.MarkNextAsync();
                }
                completed = true;
            }, "MarkAll");

            var elapsed = DateTime.UtcNow - startedAt;
            if (_cancelRequestedByUser)
            {
                JobTiming.Cancel();
                LastMarkingStatusMessage = "Gravação cancelada após " + Common.FormatMarkDuration(elapsed);
            }
            else if (!completed)
            {
                JobTiming.Cancel();
            }
            else
            {
                JobTiming.Complete();
                LastMarkingStatusMessage = "Última gravação: " + Common.FormatMarkDuration(elapsed);
            }
        }
        
        /// <summary>
        /// When the execution settings supply template criteria, the validator also checks template
        /// width, height and tolerance; otherwise it checks only the minimum size. Both forms read
        /// calibration and real coordinates through the camera service when validating.
        /// </summary>
        private ConveyorObjectValidator CreateConveyorObjectValidator()
        {
            if (CameraExecutionSettings.TryGetTemplateCriteriaForConveyor(out var templateW,
                    out var templateH, out var tolerance))
            {
                return new ConveyorObjectValidator(
                    CameraExecutionSettings.MinWidthMm,
                    CameraExecutionSettings.MinHeightMm,
                    () => CameraExecutionSettings.CameraService.GetCalibrationInfo(),
                    pt => CameraExecutionSettings.CameraService.GetRealCoordinate(pt),
                    templateW,
                    templateH,
                    tolerance,
                    CameraExecutionSettings.GetTemplateSizeCriteriaForConveyor());
            }

            return new ConveyorObjectValidator(
                CameraExecutionSettings.MinWidthMm,
                CameraExecutionSettings.MinHeightMm,
                () => CameraExecutionSettings.CameraService.GetCalibrationInfo(),
                pt => CameraExecutionSettings.CameraService.GetRealCoordinate(pt));
        }


        /// <summary>
        /// Stops the frame and waits for any pending speed write. It then cancels the conveyor run
        /// and sends a stop to the board, swallowing any failure. A controlled conveyor is also
        /// stopped and queried again, and a failure there marks the link as failed. Every path ends
        /// by awaiting the running command.
        /// </summary>
        private async Task StopCurrentOperationAsync()
        {
            _frameRefresher.Stop();

            // Primeiro: aguarda a atualização pendente de velocidade da esteira
            await WaitForPendingConveyorSpeedUpdateAsync();

            _cancelRequestedByUser = true;
            _conveyorCts?.Cancel();

            var api = Api;
            if (api != null)
            {
                try
                {
                    await api.StopExecutionAsync();
                }
                catch
                {
                }

                if (!ControlsConveyor)
                {
                    // The running command is awaited here because Light and DueIt call this just before
                    // RunMachineCommandWithProgressAsync, which returns silently while the flag is
                    // set. Its end clears the flag, which also fires the frame refresher notification
                    // subscribed in the constructor.
                    await _machineCommandDone;
                    return;
                }

                try
                {
                    await api.StopConveyorAsync();
                    await RefreshConveyorCommunicationStatusAsync(api);
                }
                catch
                {
                    SetConveyorCommunicationFailed();
                }
            }

            await _machineCommandDone;
        }

        // Encerramento da página: para execução e esteira sem diálogos
        public async Task StopConveyorForShutdownAsync()
        {
            // Page shutdown: there is no speed wait and no dialog, and failures only mark the link
            // as failed. Once an API exists, the running flag ends false.
            _frameRefresher.Stop();

            _cancelRequestedByUser = true;
            _conveyorCts?.Cancel();

            var api = Api;
            if (api == null)
                return;

            try
            {
                try
                {
                    await api.StopExecutionAsync();
                }
                catch
                {
                }

                if (ControlsConveyor)
                {
                    await api.StopConveyorAsync();
                    await RefreshConveyorCommunicationStatusAsync(api);
                }
            }
            catch
            {
                SetConveyorCommunicationFailed();
            }
            finally
            {
                IsConveyorRunning = false;
            }
        }

        /// <summary>
        /// Runs on the throttler. After marking the link as failed, the failure is rethrown to the
        /// throttler. The finally releases anyone waiting on the speed-update task whether the
        /// write succeeds or fails.
        /// </summary>
        private async Task ApplyPendingConveyorSpeedTrackedAsync(IGalvoApi api)
        {
            try
            {
                await ApplyPendingConveyorSpeedAsync(api);
                await RefreshConveyorCommunicationStatusAsync(api);
            }
            catch
            {
                SetConveyorCommunicationFailed();
                throw;
            }
            finally
            {
                CompleteConveyorSpeedUpdate();
            }
        }

        /// <summary>
        /// Loops until the board holds the latest requested speed. Example: with 30 configured and
        /// 40 pending, 40 is sent; if 40 is still pending it is cleared and the loop ends, but if
        /// the user picked 50 during the send, the next pass sends 50. With nothing pending,
        /// SelectedConveyorSpeedHz is used, so a speed already configured sends nothing.
        /// </summary>
        private async Task ApplyPendingConveyorSpeedAsync(IGalvoApi api)
        {
            while (true)
            {
                var pendingSpeedHz = _pendingConveyorSpeedHz ?? CameraExecutionSettings.SelectedConveyorSpeedHz;

                if (_configuredConveyorSpeedHz == pendingSpeedHz)
                {
                    if (_pendingConveyorSpeedHz == pendingSpeedHz)
                        _pendingConveyorSpeedHz = null;

                    return;
                }

                await api.SetConveyorSpeedAsync(pendingSpeedHz);
                _configuredConveyorSpeedHz = pendingSpeedHz;

                if (_pendingConveyorSpeedHz == pendingSpeedHz)
                {
                    _pendingConveyorSpeedHz = null;
                    return;
                }
            }
        }

        /// <summary>
        /// A change queued while a source is open reuses that source instead of replacing it.
        /// </summary>
        private void BeginConveyorSpeedUpdate()
        {
            lock (_conveyorSpeedUpdateSync)
            {
                _conveyorSpeedUpdateTcs ??= new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        /// <summary>
        /// Resolves the open source and clears it, so the next speed change starts a new one.
        /// </summary>
        private void CompleteConveyorSpeedUpdate()
        {
            lock (_conveyorSpeedUpdateSync)
            {
                _conveyorSpeedUpdateTcs?.TrySetResult(true);
                _conveyorSpeedUpdateTcs = null;
            }
        }

        /// <summary>
        /// Returns a completed task when no speed write is open.
        /// </summary>
        private Task WaitForPendingConveyorSpeedUpdateAsync()
        {
            lock (_conveyorSpeedUpdateSync)
            {
                return _conveyorSpeedUpdateTcs?.Task ?? Task.CompletedTask;
            }
        }

        /// <summary>
        /// Adapts a delegate to IMarkingExecutor, so each conveyor run can hand its own per-object
        /// marking closure to ConveyorService.
        /// </summary>
        private sealed class FuncMarkingExecutor : IMarkingExecutor
        {
            private readonly Func<TrackedObject, Task<bool>> _execute;

            public FuncMarkingExecutor(Func<TrackedObject, Task<bool>> execute)
            {
                _execute = execute;
            }

            public Task<bool> MarkNextAsync(TrackedObject obj) => _execute(obj);
        }

        /// <summary>
        /// Jumps to PointerParkX and PointerParkY. Failures and a missing API are ignored, so
        /// cleanup paths continue.
        /// </summary>
        private async Task ParkPointerAsync()
        {
            var api = Api;
            if (api == null)
                return;

            try
            {
                await api.JumpToPositionAsync(PointerParkX, PointerParkY);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// An uncontrolled conveyor gets the UncontrolledConveyor singleton and is marked running
        /// at once. Otherwise the API controller updates the running flag on start and stop.
        /// </summary>
        private IConveyorController CreateConveyorController(IGalvoApi api)
        {
            if (CameraExecutionSettings.ConveyorUncontrolled)
            {
                IsConveyorRunning = true;
                return UncontrolledConveyor.Instance;
            }

            return new ApiConveyorController(api, CameraExecutionSettings, this);
        }
        
        /// <summary>
        /// True unless the execution settings mark the conveyor as uncontrolled. It gates speed
        /// writes, status queries when the panel opens, and conveyor stops in the cancel paths.
        /// </summary>
        private bool ControlsConveyor => !CameraExecutionSettings.ConveyorUncontrolled;
        
        /// <summary>
        /// Conveyor controller for ConveyorService. It sends start and stop to the board and
        /// mirrors the result in the owner's IsConveyorRunning.
        /// </summary>
        private sealed class ApiConveyorController : IConveyorController
        {
            private readonly IGalvoApi _api;
            private readonly CameraExecutionSettingsViewModel _cameraExecutionSettings;
            private readonly GCodeViewModel _owner;

            public ApiConveyorController(IGalvoApi api, CameraExecutionSettingsViewModel cameraExecutionSettings, GCodeViewModel owner)
            {
                _api = api;
                _cameraExecutionSettings = cameraExecutionSettings;
                _owner = owner;
            }

            public async Task StartAsync()
            {
                await _api.StartConveyorAsync();
                _owner.IsConveyorRunning = true;
            }

            public async Task StopAsync()
            {
                await _api.StopConveyorAsync();
                _owner.IsConveyorRunning = false;
            }

            /// <summary>
            /// The speed is rounded to whole Hz, so 42.6 becomes 43, and stored in the execution
            /// settings only when it differs. That property change reaches the board through the
            /// constructor's throttled speed subscription.
            /// </summary>
            public void SetSpeed(float speed)
            {
                var speedHz = (int)Math.Round(speed);
                if (speedHz == _cameraExecutionSettings.SelectedConveyorSpeedHz )
                    return;

                _cameraExecutionSettings.SelectedConveyorSpeedHz = speedHz;
            }
        }

        /// <summary>
        /// Which file GetActiveGCodePath returns: the facade's own G-code or the transform
        /// service's output.
        /// </summary>
        private enum ActiveGCodeSource
        {
            Original,
            Transformed
        }
    }
}
