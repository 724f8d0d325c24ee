/*
 * Backs the Cartesian job page: it keeps the open job in SelectedSvg, builds a layered vector
 * preview, layer summaries and a time estimate from its G-code, and sends jogs, frames and jobs to
 * the session's CartesianController through its API. The constructor builds ReactiveUI pipelines
 * that switch to each new controller's state, position, capabilities and settings, with fallbacks
 * when no controller is present. A change of SelectedSvg resets timing and, for listed files, runs
 * the load steps. GetGCodePathForExecution picks the one file that preview, framing, saving and
 * sending share, and the flags _frameActive, _jobStreaming and IsMarkInProgress keep framing,
 * progress reporting and DueIt apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.FileDropdown;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Grbl;
using DorleLix.Modules.Shared.Services.Session;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.Globals;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Cartesian.Pages.Gcode.Components;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using DorleLix.Modules.Shared.Services.GCode;
using DorleLix.Modules.Shared.Services.FileDialog;
using DorleLix.Modules.Shared.Services.FileTransformation;
using DorleLix.Modules.Shared.Components.ObjectTemplateManager;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using IconPacks.Avalonia.Lucide;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using Avalonia.Collections;
using SvgFormatter = DorleLix.Modules.Shared.Features.Svg.SvgFormatter;
using SvgGcodeConverter = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

namespace DorleLix.Modules.Cartesian.Pages.Gcode
{
    /// <summary>
    /// Commands that need a machine go through ExecuteWithMachineCheck or
    /// ExecuteWithMachineCheckAsync. These show the error dialog and return false when no
    /// controller, connection or API is present, or when the call throws.
    /// </summary>
    public class GCodeViewModel : ViewModelBase
    {
        public PopupDialogViewModel ErrorDialog { get; }
        /// <summary>
        /// Copy of the layer parameters from the facade's Formatter, refilled by
        /// ExtractLayerMachineParameters. The Resolve helpers match G-code layers against it by Id,
        /// then Name, then 1-based index, so it must be filled before RefreshActiveLayerParameters
        /// runs; ResetLoadedGcodeState empties it.
        /// </summary>
        private readonly List<SvgFormatter.LayerParameters> _svgLayerParameters;
        private readonly IProgressService _progressService;
        private readonly GCodeLayerService _gcodeLayerService;
        private readonly GCodeTimingService _gcodeTimingService;

        private readonly IGcodeFileDialogService _gcodeFileDialogService;

        [Reactive] public CameraExecutionSettingsViewModel CameraExecutionSettings { get; set; }

        public CameraPreviewOverlayViewModel CameraOverlay { get; }
        public GCodeCanvasEditor CanvasEditor { get; }
        [Reactive] public ObjectTemplateManagerViewModel ObjectTemplateManager { get; set; }
        [Reactive] public bool IsObjectTemplatePageOpen { get; set; }
        public ReactiveCommand<Unit, Unit> OpenObjectTemplatePageCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseObjectTemplatePageCommand { get; }
        public event Action<string> ToastRequested;
        public event Action<string> WarningToastRequested;
        [Reactive] public GCodeSelectorViewModel SelectorViewModel {get; private set;}
        /// <summary>
        /// Id given to facades built from G-code read back from the SD card in
        /// LoadSdGcodeIntoExecutionAsync; those facades are not created through UserGcodeFiles.
        /// </summary>
        private const int TemporarySdGcodeId = -1;
        /// <summary>
        /// Set while a frame is being sent. For a LandeVoApi frame it stays true after the call
        /// returns, until DueIt or CancelarTrabalho clears it. Job timing reads it to treat a run
        /// as a preview, and DueIt cancels the frame first when it is set.
        /// </summary>
        private bool _frameActive;
        /// <summary>
        /// Set by DueIt when the delivery method is streaming. While it is true, JobTiming progress
        /// does not drive the progress bar, because the stream reports through its own progress
        /// callback.
        /// </summary>
        private bool _jobStreaming;

        [Reactive] public FileDropdownViewModel FileDropdownViewModel {get; private set;}
        [Reactive] public SvgModuleFacade SelectedSvg {get; set;}
        [Reactive] public float PreviewWidthMm {get;set;}
        [Reactive] public bool IsGcodeOutOfBounds {get;set;}
        public CartesianWorkArea WorkArea => CartesianWorkArea.Instance;

        public AvaloniaList<GCodePreviewLayerVisual> VectorPreviewLayerSegments { get; } = new();
        [Reactive] public bool ShowLaserTravelPath { get; set; }
        [Reactive] public Geometry LaserTravelPathGeometry { get; set; }
        public ReactiveCommand<Unit, Unit> ToggleLaserTravelPathCommand { get; }
        [Reactive] public string LoadedGcodeName {get;set;}                  
        public AvaloniaList<SvgModuleFacade> GcodeFiles => UserGcodeFiles.Instance.ListaGcodesUsuario;
        /// <summary>
        /// Computed from SelectedSvg, so the selection subscription raises its change by hand.
        /// </summary>
        public bool CanSaveGcode => SelectedSvg != null;
        /// <summary>
        /// One editable summary per layer, read from the execution G-code. Its IsVisible flags
        /// filter the preview, frame bounds, SD upload and send, and its power and velocity values
        /// are written into the files by ApplyAllLayerParametersAsync.
        /// </summary>
        public AvaloniaList<GCodeLayerParameterSummary> ActiveGcodeLayers { get; } = new();
        /// <summary>
        /// While true it blocks replication and makes DueIt ask before sending. This class only
        /// clears it, in ConfirmLayerParametersBeforeSendAsync after a successful apply.
        /// </summary>
        [Reactive] public bool HasLayerParameterChanges { get; set; }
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
        public ReactiveCommand<Unit, Unit> JogLeftCommand { get; }
        public ReactiveCommand<Unit, Unit> JogRightCommand { get; }
        public ReactiveCommand<Unit, Unit> JogDownCommand { get; }
        public ReactiveCommand<Unit, Unit> JogZUpCommand { get; }
        public ReactiveCommand<Unit, Unit> JogZDownCommand { get; }
        public ReactiveCommand<Unit, Unit> SetHomeCommand { get; }
        public ReactiveCommand<Unit, Unit> ReturnToStartCommand { get; }
        public ReactiveCommand<Unit, Unit> HomingCommand { get; }
        public ReactiveCommand<Unit, Unit> ToggleMotorLockCommand { get; }
        public ReactiveCommand<Unit, Unit> ShotCommand { get; }
        public ReactiveCommand<Unit, Unit> FrameCommand { get; }
        public ReactiveCommand<Unit, Unit> CenterCommand { get; }
        public ReactiveCommand<Unit, Unit> DueItCommand { get; }
        public ReactiveCommand<Unit, Unit> PauseCommand { get; }
        public ReactiveCommand<Unit, Unit> ResumeCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelWorkCommand { get; }

        public PopupDialogViewModel UnsavedChangesDialog { get; }
        public PopupDialogViewModel ClearAllDialog { get; }
        public PopupDialogViewModel LayerParametersOutdatedDialog { get; }

        private float _sliderValue;

        /// <summary>
        /// True for the whole of DueIt, its dialogs included. FrameGcode, CenterOnArtwork and a
        /// second DueIt return at once while it is set.
        /// </summary>
        [Reactive] public bool IsMarkInProgress { get; private set; }

        /// <summary>
        /// Jog step distances chosen by SliderIndex; with eight entries, valid indices are 0 to 7.
        /// </summary>
        private readonly List<float> _predefinedValues = new()
        {
            0.1f, 0.5f, 1, 5f, 10f, 20f, 50f, 100f
        };
        private int _sliderIndex;

        public JobTimingViewModel JobTiming { get; }
        [Reactive] public string MachineStatusTitle { get; set; }
        [Reactive] public string MachineStatusSubtitle { get; set; }
        [Reactive] public MachineStatusType MachineStatusType { get; set; }

        /// <summary>
        /// Index into _predefinedValues; setting it also sets SliderValue. The constructor sets 4,
        /// which gives a step of 10. Valid values are 0 to 7.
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

        /// <summary>
        /// Jog distance used by every jog command, with the sign chosen per direction; it can only
        /// be changed through SliderIndex.
        /// </summary>
        public float SliderValue
        {
            get => _sliderValue;
            private set => this.RaiseAndSetIfChanged(ref _sliderValue, value);
        }
        [Reactive] public ISession Session { get; set; }
        /// <summary>
        /// Null until the session holds a CartesianController. Connection, Api and RotaryAxis chain
        /// off it and are null with it; Api is also null when the controller's API is not a
        /// CartesianApi.
        /// </summary>
        public CartesianController? Controller => Session?.Controller as CartesianController;
        public IConnection? Connection => Controller?.Connection;
        public CartesianApi? Api => Controller?.Api as CartesianApi;
        public RotaryAxisConfiguration? RotaryAxis => Controller?.Context.Actuators.RotaryAxis;

        /// <summary>
        /// True while a controller exists and its state counts as connected without being
        /// safety-blocked. It gates jogging, homing, motor lock, frame, center and pause.
        /// </summary>
        public IObservable<bool> CanControl { get; }
        /// <summary>
        /// True in DoorOpen and in any state that is not safety-blocked; no connection check is
        /// made, and it is false when there is no controller.
        /// </summary>
        public IObservable<bool> CanCancel { get; }
        /// <summary>
        /// The CanControl rule plus no SensorError value; it gates the shot, DueIt and resume.
        /// </summary>
        public IObservable<bool> CanUseLaser { get; }

        public string PositionX { get { return _positionX.Value; } }
        public string PositionY { get { return _positionY.Value; } }
        public string PositionZ { get { return _positionZ.Value; } }
        public double CurrentPositionXmm { get { return _currentPositionXmm.Value; } }
        public double CurrentPositionYmm { get { return _currentPositionYmm.Value; } }
        [Reactive] public bool ShowCurrentPositionMarker { get; set; }
        /// <summary>
        /// Side length of the position marker cross in millimetres; PositionCrossGeometryData is
        /// derived from it.
        /// </summary>
        private double _positionCrossSizeMm;
        public double PositionCrossSizeMm
        {
            get => _positionCrossSizeMm;
            set
            {
                this.RaiseAndSetIfChanged(ref _positionCrossSizeMm, value);
                // The path data depends on the size, so its change is raised together with the
                // size.
                this.RaisePropertyChanged(nameof(PositionCrossGeometryData));
            }
        }
        /// <summary>
        /// Path data for a cross centered on the origin. A size of 5 gives half 2.5 and "M -2.5,0 L
        /// 2.5,0 M 0,-2.5 L 0,2.5"; invariant formatting keeps a dot as decimal separator in any
        /// culture.
        /// </summary>
        public string PositionCrossGeometryData
        {
            get
            {
                var half = PositionCrossSizeMm / 2d;
                return FormattableString.Invariant($"M -{half},0 L {half},0 M 0,-{half} L 0,{half}");
            }
        }
        [Reactive] public double PositionCrossThicknessMm { get; set; }
        [Reactive] public IBrush PositionCrossBrush { get; set; }

        public bool MotorsUnlocked { get { return _motorsUnlocked.Value; } }

        public bool HasZAxis { get { return _hasZAxis.Value; } }

        public bool HasRotaryAxis { get { return _hasRotaryAxis.Value; } }

        /// <summary>
        /// Mirrors IsEnabled of the rotary axis, set through UpdateRotaryMode. It switches the
        /// vertical jog to the rotary axis and, through AxisJogLabel, the third position readout to
        /// the rotary letter.
        /// </summary>
        [Reactive] public bool IsRotaryAxisActive { get; private set; }
        [Reactive] public string RotaryAxisLetter { get; private set; }

        public bool ShowAxisJog { get { return _showAxisJog.Value; } }
        public string AxisJogLabel { get { return _axisJogLabel.Value; } }
        public bool HasHoming { get { return _hasHoming.Value; } }
        public bool HasMotorLock { get { return _hasMotorLock.Value; } }
        public bool HasSetStart { get { return _hasSetStart.Value; } }
        public bool HasSdCard { get { return _hasSdCard.Value; } }
        public bool IsJobRunning { get { return _isJobRunning.Value; } }
        public bool IsJobPaused { get { return _isJobPaused.Value; } }
        public bool ShowDueIt { get { return _showDueIt.Value; } }
        public bool IsRalneLinMiniFraming { get { return _isRalneLinMiniFraming.Value; } }

        /// <summary>
        /// Backing helpers for the read-only properties above; each is filled by a pipeline in the
        /// constructor and raises its property when the value changes.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _positionX;
        private readonly ObservableAsPropertyHelper<string> _positionY;
        private readonly ObservableAsPropertyHelper<string> _positionZ;
        private readonly ObservableAsPropertyHelper<double> _currentPositionXmm;
        private readonly ObservableAsPropertyHelper<double> _currentPositionYmm;
        private readonly ObservableAsPropertyHelper<bool> _motorsUnlocked;
        private readonly ObservableAsPropertyHelper<bool> _hasZAxis;
        private readonly ObservableAsPropertyHelper<bool> _hasRotaryAxis;
        private readonly ObservableAsPropertyHelper<bool> _showAxisJog;
        private readonly ObservableAsPropertyHelper<string> _axisJogLabel;
        private readonly ObservableAsPropertyHelper<bool> _hasHoming;
        private readonly ObservableAsPropertyHelper<bool> _hasMotorLock;
        private readonly ObservableAsPropertyHelper<bool> _hasSetStart;
        private readonly ObservableAsPropertyHelper<bool> _hasSdCard;
        private readonly ObservableAsPropertyHelper<bool> _isJobRunning;
        private readonly ObservableAsPropertyHelper<bool> _isJobPaused;
        private readonly ObservableAsPropertyHelper<bool> _showDueIt;
        private readonly ObservableAsPropertyHelper<bool> _isRalneLinMiniFraming;

        /// <summary>
        /// Builds dialogs and sub view models, wires camera and template events, then creates the
        /// observable pipelines and commands. The order matters: the commands need CanControl,
        /// CanCancel and CanUseLaser, and _isRalneLinMiniFraming needs FrameCommand to exist.
        /// </summary>
        public GCodeViewModel(ISession session, IProgressService progressService, Func<IFileTransform, CameraExecutionSettingsViewModel> cameraExecFactory, GCodeSelectorViewModel selectorViewModel, GCodeLayerService gcodeLayerService, IGcodeFileDialogService gcodeFileDialogService, DorleLix.Modules.Shared.Components.Account.AccountViewModel? account = null)
        {
            ErrorDialog = new PopupDialogViewModel { Title = "Erro", Icon = PackIconLucideKind.TriangleAlert, Buttons = PopupDialogButtons.Ok };

            _svgLayerParameters = new List<SvgFormatter.LayerParameters>();
            ReplicateDialog = new ReplicateDialogViewModel
            {
                Title = "Replicar Trabalho em ladrilhos",
                GapHint = "Vão borda a borda entre um ladrilho e o próximo (o Trabalho inteiro conta como um ladrilho só)",
                Note = "O Trabalho atual é o 1º ladrilho e fica onde está; os outros vão para a direita (colunas) e para baixo (linhas). A máquina faz um ladrilho inteiro por vez. Com 1 linha e 1 coluna o Trabalho volta ao original."
            };
            UnsavedChangesDialog = new PopupDialogViewModel
            {
                Title = "Alterações não salvas",
                Icon = PackIconLucideKind.Save,
                Buttons = PopupDialogButtons.Cancelar | PopupDialogButtons.Salvar | PopupDialogButtons.FecharSemSalvar
            };
            ClearAllDialog = new PopupDialogViewModel
            {
                Title = "Limpar lista de Trabalhos",
                Icon = PackIconLucideKind.Trash2,
                Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
            };
            LayerParametersOutdatedDialog = new PopupDialogViewModel
            {
                Title = "Parâmetros de camada não aplicados",
                Message = "Você alterou a potência ou a velocidade de uma ou mais camadas, mas essas mudanças ainda não foram aplicadas ao Trabalho. Deseja aplicá-las antes de enviar para a máquina?",
                Icon = PackIconLucideKind.TriangleAlert,
                Buttons = PopupDialogButtons.Cancelar | PopupDialogButtons.Sim | PopupDialogButtons.Nao,
                YesLabel = "Atualizar e enviar",
                NoLabel = "Enviar sem atualizar"
            };
            // JobTiming must exist before its ProgressChanged handler is attached below and before
            // the selection subscription resets it.
            JobTiming = new JobTimingViewModel();
            MachineStatusTitle = MachineStatusDisplay.Uninitialized.Title;
            MachineStatusSubtitle = MachineStatusDisplay.Uninitialized.Subtitle;

            // Marker defaults, overwritten from user settings near the end of the constructor. The
            // size goes straight to the field, so no change notification is raised at this point.
            _positionCrossSizeMm = 5;
            PositionCrossThicknessMm = 0.5;
            PositionCrossBrush = Brushes.DodgerBlue;
            RotaryAxisLetter = 'Z'.ToString();

            Session = session;

            // Re-raise Controller when the session's controller changes so bindings
            // always see the active instance
            if (Session is INotifyPropertyChanged notifyingSession)
            {
                notifyingSession.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ISession.Controller))
                    {
                        this.RaisePropertyChanged(nameof(Controller));
                        this.RaisePropertyChanged(nameof(RotaryAxis));
                    }
                };
            }
            
            _progressService = progressService;
            JobTiming.ProgressChanged += value =>
            {
                // Timing progress drives the bar only when neither a LandeVoApi job nor a
                // streaming send is feeding it. A streaming send reports through its own progress
                // callback in DueIt.
                if (Api is not LandeVoApi && !_jobStreaming)
                {
                    _progressService?.UpdateProgress(value, "Executando o trabalho na máquina...");
                }
            };
            _gcodeLayerService = gcodeLayerService;
            // The timing service is built here on the same layer service rather than being passed
            // in.
            _gcodeTimingService = new GCodeTimingService(gcodeLayerService);
            _gcodeFileDialogService = gcodeFileDialogService;

            // The factory receives a new GCodeTransformService. RetargetTransformToGeneratedGcode
            // and GetGCodePathForExecution only act on the transform while it is of that type.
            CameraExecutionSettings = cameraExecFactory(new GCodeTransformService());
            // The camera feature starts off and is only switched on by the account's
            // "camera-cartesiana" feature flag; without an account it stays off.
            CameraExecutionSettings.IsCameraFeatureAvailable = false;
            if (account != null)
            {
                account.WhenFeature("camera-cartesiana")
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(allowed => CameraExecutionSettings.IsCameraFeatureAvailable = allowed);
            }
            // The canvas editor is given a fixed origin of (0, 0).
            CanvasEditor = new GCodeCanvasEditor(CameraExecutionSettings, () => new Avalonia.Point(0, 0));
            SelectorViewModel = selectorViewModel;
            // Gives the selector access to the open job for SD upload, and a way to load a file
            // read back from the SD card into this page.
            SelectorViewModel.ConfigureExecutionFileAccess(GetOpenGcodeForSdUpload, LoadSdGcodeIntoExecutionAsync);

            // A transform change can ask for a preview rebuild through OnGCodeUpdateRequested.
            CameraExecutionSettings.GCodeUpdateRequested += OnGCodeUpdateRequested;
            CameraExecutionSettings.CalibrationWarningToastRequested += OnCalibrationWarningToastRequested;
            CameraOverlay = new CameraPreviewOverlayViewModel(
                CameraExecutionSettings,
                () => WorkArea.WidthMm,
                () => WorkArea.HeightMm);
            ObjectTemplateManager = new ObjectTemplateManagerViewModel(CameraExecutionSettings.CameraService, CameraExecutionSettings.TrackingService);
            ObjectTemplateManager.ToastRequested += (message) => ToastRequested?.Invoke(message);
            ObjectTemplateTargetSync.Attach(ObjectTemplateManager, CameraExecutionSettings);
            OpenObjectTemplatePageCommand = ReactiveCommand.Create(() =>
            {
                IsObjectTemplatePageOpen = true;
                ObjectTemplateManager.IsScreenOpen = true;
                // If resuming detection throws, the page still opens.
                try { CameraExecutionSettings.CameraService.ResumeDetection(); } catch (Exception) { }
            });
            CloseObjectTemplatePageCommand = ReactiveCommand.Create(() =>
            {
                IsObjectTemplatePageOpen = false;
                ObjectTemplateManager.IsScreenOpen = false;
            });
            
            // Follows the current controller. Switch drops the old controller's state stream when
            // a new controller arrives, and a null controller yields false. Values are delivered
            // on the UI thread for the commands' can-execute.
            var connected = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.States
                        .WhenAnyValue(s => s.CurrentState)
                        .Select(state => States.IsConnected(state) && !IsSafetyBlocked(state))
                        : Observable.Return(false))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler);

            var canControl = connected;

            // DoorOpen is named explicitly because IsSafetyBlocked counts it as blocked; the
            // sensor-error states still disable cancel.
            var canCancel = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.States
                        .WhenAnyValue(s => s.CurrentState)
                        .Select(state => state == MachineState.DoorOpen ||
                                         !IsSafetyBlocked(state))
                        : Observable.Return(false))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler);

            // SensorError is a nullable reading; any value disables the laser, even in a connected
            // state.
            var canUseLaser = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.States
                        .WhenAnyValue(s => s.CurrentState, s => s.SensorError)
                        .Select(t => States.IsConnected(t.Item1) &&
                                     !IsSafetyBlocked(t.Item1) &&
                                     !t.Item2.HasValue)
                        : Observable.Return(false))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler);
            
            CanControl = canControl;
            CanCancel = canCancel;
            CanUseLaser = canUseLaser;

            // Inverts the actuator's MotorsLocked flag; without a controller it reads true.
            _motorsUnlocked = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.Actuators
                        .WhenAnyValue(a => a.MotorsLocked)
                        .Select(locked => !locked)
                        : Observable.Return(true))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.MotorsUnlocked, initialValue: true);
            
            // Capability flags default to true while no controller is present, so their controls
            // stay shown. HasSdCard, below, defaults to false instead.
            _hasZAxis = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.Capabilities.WhenAnyValue(c => c.HasZAxis)
                        : Observable.Return(true))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasZAxis, initialValue: true);

            _hasRotaryAxis = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.Capabilities.WhenAnyValue(c => c.HasRotaryAxis)
                    : Observable.Return(true))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasRotaryAxis, initialValue: true);
            
            // The letter falls back to 'Z' without a controller. It is read once per controller
            // change rather than observed. UpdateRotaryAxisLetter stores it in Globals before any
            // preview rebuild.
            this.WhenAnyValue(x => x.Controller)
                .Select(controller => controller?.Context.Actuators.RotaryAxis.AxisLetter ?? 'Z')
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(UpdateRotaryAxisLetter);

            // Follows IsEnabled on the current controller's rotary axis. DistinctUntilChanged
            // makes UpdateRotaryMode run only for the first value and for real changes.
            this.WhenAnyValue(x => x.Controller)
                .Select(controller => controller?.Context.Actuators.RotaryAxis.WhenAnyValue(axis => axis.IsEnabled) ?? Observable.Return(false))
                .Switch()
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(UpdateRotaryMode);
            
            // The third-axis jog is shown when the machine has a Z axis or the rotary axis is
            // active.
            _showAxisJog = this
                .WhenAnyValue(x => x.HasZAxis, x => x.IsRotaryAxisActive, (hasZ, rotary) => hasZ || rotary)
                .ToProperty(this, x => x.ShowAxisJog, initialValue: true);

            // The label is the rotary letter while the rotary axis is active, otherwise "Z"; for
            // example, active with letter A gives "A".
            _axisJogLabel = this
                .WhenAnyValue(x => x.IsRotaryAxisActive, x => x.RotaryAxisLetter, (rotary, letter) => rotary ? letter : "Z")
                .ToProperty(this, x => x.AxisJogLabel, "Z");
            
            _hasHoming = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.Capabilities.WhenAnyValue(c => c.HasHoming)
                        : Observable.Return(true))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasHoming, initialValue: true);

            _hasMotorLock = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.Capabilities.WhenAnyValue(c => c.HasMotorLock)
                        : Observable.Return(true))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasMotorLock, initialValue: true);
            
            _hasSetStart = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.Capabilities.WhenAnyValue(c => c.HasSetStart)
                        : Observable.Return(true))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasSetStart, initialValue: true);

            _hasSdCard = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller != null
                    ? controller.Context.Capabilities.WhenAnyValue(c => c.HasSdCard)
                        : Observable.Return(false))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.HasSdCard);
            
            LoadGcodeCommand = ReactiveCommand.CreateFromTask(LoadGcodeAsync);
            RemoveGcodeCommand = ReactiveCommand.CreateFromTask<SvgModuleFacade>(RemoveGcodeFromListAsync);
            RenameGcodeCommand = ReactiveCommand.Create<string>(RenameSelectedGcode);
            RemoveAllGcodeCommand = ReactiveCommand.CreateFromTask(RemoveAllGcodesAsync);
            SaveToGcodeListCommand = ReactiveCommand.CreateFromTask(SaveToGcodeListAsync);
            SaveGcodeCommand = ReactiveCommand.Create(SaveGcode);
            // Replication is enabled only while a job is selected. The dialog's confirm calls
            // ReplicateGcodeAsTiles with rows, columns and gap.
            ReplicateGcodeCommand = ReactiveCommand.Create(OpenReplicateDialog,
                this.WhenAnyValue(x => x.SelectedSvg).Select(facade => facade != null));
            ReplicateDialog.OnConfirm = ReplicateGcodeAsTiles;
            // The layer argument is ignored; every layer in ActiveGcodeLayers is applied.
            ApplyLayerParametersCommand = ReactiveCommand.CreateFromTask<GCodeLayerParameterSummary>(_ => ApplyAllLayerParametersAsync());
            ToggleLayerVisibilityCommand = ReactiveCommand.Create<GCodeLayerParameterSummary>(ToggleLayerVisibility);
            ToggleLaserTravelPathCommand = ReactiveCommand.Create(() => { ShowLaserTravelPath = !ShowLaserTravelPath; });
            // Jog, start, return, homing, lock, frame, center and pause need CanControl. The shot,
            // DueIt and resume need CanUseLaser, and cancel uses CanCancel.
            JogUpCommand = ReactiveCommand.Create(JogUp, CanControl);
            JogLeftCommand = ReactiveCommand.Create(JogLeft, CanControl);
            JogRightCommand = ReactiveCommand.Create(JogRight, CanControl);
            JogDownCommand = ReactiveCommand.Create(JogDown, CanControl);
            JogZUpCommand = ReactiveCommand.Create(JogZUp, CanControl);
            JogZDownCommand = ReactiveCommand.Create(JogZDown, CanControl);
            SetHomeCommand = ReactiveCommand.Create(SetaInicio, CanControl);
            ReturnToStartCommand = ReactiveCommand.Create(VoltarAoInicio, CanControl);
            HomingCommand = ReactiveCommand.CreateFromTask(HomingAsync, CanControl);
            ToggleMotorLockCommand = ReactiveCommand.CreateFromTask(ToggleMotorLockAsync, CanControl);
            ShotCommand = ReactiveCommand.Create(Disparo, CanUseLaser);
            FrameCommand = ReactiveCommand.CreateFromTask(FrameGcode, CanControl);
            CenterCommand = ReactiveCommand.CreateFromTask(CenterOnArtwork, CanControl);
            DueItCommand = ReactiveCommand.CreateFromTask(DueIt, CanUseLaser);
            PauseCommand = ReactiveCommand.CreateFromTask(PauseJobAsync, CanControl);
            ResumeCommand = ReactiveCommand.CreateFromTask(ResumeJobAsync, CanUseLaser);
            CancelWorkCommand = ReactiveCommand.CreateFromTask(CancelarTrabalho, CanCancel);

            // The dropdown shares the user G-code list. Opening an entry only selects it, through
            // LoadSelectedGcode.
            FileDropdownViewModel = new FileDropdownViewModel
            {
                Files = GcodeFiles,
                RemoveSelectedCommand = RemoveGcodeCommand,
                RenameSelectedCommand = RenameGcodeCommand,
                OpenSelectedCommand = ReactiveCommand.Create(LoadSelectedGcode)
            };

            // Central reaction to a new selection. The dropdown's open marker always follows
            // SelectedSvg. The dropdown selection and the load work run only for null or for a
            // file in GcodeFiles; facades outside the list are set up by whoever selected them.
            this.WhenAnyValue(x => x.SelectedSvg)
                .Subscribe(facade =>
                {
                    // Always reset the timer when the artwork changes, so a previously completed
                    // time is not left on screen for a different or closed file.
                    JobTiming.ResetForArtwork();
                    this.RaisePropertyChanged(nameof(CanSaveGcode));

                    FileDropdownViewModel.CurrentlyOpenFile = facade;
                    if (facade == null || GcodeFiles.Contains(facade))
                    {
                        FileDropdownViewModel.SelectedFile = facade;

                        if (facade == null)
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
                    }
                });
            
            // Index 4 selects a jog step of 10.
            SliderIndex = 4;
            
            // Position text with two decimals in the current culture, for example 12.345 gives "X:
            // 12.35"; without a controller it shows 0.00.
            _positionX = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller =>
                {
                    if (controller == null)
                        return Observable.Return(0.0);

                    return controller.Context.Position.WhenAnyValue(p => p.X);
                })
                .Switch()
                .Select(x => $"X: {x:0.00}")
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.PositionX, "X: 0.00");
            
            _positionY = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller =>
                {
                    if (controller == null)
                        return Observable.Return(0.0);

                    return controller.Context.Position.WhenAnyValue(p => p.Y);
                })
                .Switch()
                .Select(y => $"Y: {y:0.00}")
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.PositionY, "Y: 0.00");

            // The third readout follows AxisJogLabel. Only the label "A" reads the A coordinate;
            // every other label reads Z and prints "Z:". Without a controller it prints the label
            // with 0.00.
            _positionZ = this
                .WhenAnyValue(x => x.Controller, x => x.AxisJogLabel)
                .Select(t =>
                    {
                        if (t.Item1 == null)
                            return Observable.Return($"{t.Item2}: 0.00");
                        return t.Item2 == "A"
                            ? t.Item1.Context.Position.WhenAnyValue(p => p.A).Select(a => $"A: {a:0.00}")
                            : t.Item1.Context.Position.WhenAnyValue(p => p.Z).Select(z => $"Z: {z:0.00}");
                    })
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.PositionZ, "Z: 0.00");

            _currentPositionXmm = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller == null
                    ? Observable.Return(0.0)
                    : controller.Context.Position.WhenAnyValue(p => p.X))
                .Switch()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.CurrentPositionXmm, 0.0);

            // The marker's Y is the machine Y negated, so a machine Y of 20 places it at -20.
            _currentPositionYmm = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller == null
                    ? Observable.Return(0.0)
                    : controller.Context.Position.WhenAnyValue(p => p.Y))
                .Switch()
                .Select(y => -y)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.CurrentPositionYmm, 0.0);

            // Marker settings come from user settings. A missing size or thickness falls back to 5
            // and 0.5, and a color string that does not parse falls back to DodgerBlue.
            ShowCurrentPositionMarker = UserSettings.CartesianSettings.MostrarPosicaoAtual;
            PositionCrossSizeMm = UserSettings.CartesianSettings.TamanhoCruzPosicaoMm ?? 5;
            PositionCrossThicknessMm = UserSettings.CartesianSettings.EspessuraCruzPosicaoMm ?? 0.5;
            PositionCrossBrush = new SolidColorBrush(
                Avalonia.Media.Color.TryParse(UserSettings.CartesianSettings.CorCruzPosicao, out var markColor)
                    ? markColor
                    : Avalonia.Media.Colors.DodgerBlue);

            // Keep the estimated time in sync with the machine's GRBL settings when they change live.
            this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller == null
                    ? Observable.Empty<GrblSettingsSnapshot>()
                    : controller.Context.Settings.WhenAnyValue(s => s.GrblSettings))
                .Switch()
                .DistinctUntilChanged()
                .Throttle(TimeSpan.FromMilliseconds(250), RxApp.MainThreadScheduler)
                .Subscribe(_ => RefreshEstimatedDuration());

            // The current controller's state, or Closed without one; shared by the running,
            // paused, DueIt visibility and timing pipelines below.
            var machineState = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller == null
                    ? Observable.Return(MachineState.Closed)
                    : controller.Context.States.WhenAnyValue(s => s.CurrentState))
                .Switch();

            // Reads FrameCommand.IsExecuting, so it must stay after the commands are created. True
            // only while a frame runs on a LandeVoApi machine.
            _isRalneLinMiniFraming = this
                .WhenAnyValue(x => x.Controller)
                .Select(controller => controller?.Api is LandeVoApi)
                .CombineLatest(FrameCommand.IsExecuting, (isRalneLinMini, isFraming) => isRalneLinMini && isFraming)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.IsRalneLinMiniFraming);

            var isRalneLinMiniFraming = this
                .WhenAnyValue(x => x.IsRalneLinMiniFraming);

            // A LandeVoApi frame puts the machine in Run. That case is excluded here, so a frame
            // is not shown as a running job.
            _isJobRunning = machineState
                .CombineLatest(isRalneLinMiniFraming, (state, framing) => state == MachineState.Run && !framing)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.IsJobRunning);

            // Only Hold counts as paused.
            _isJobPaused = machineState
                .Select(state => state == MachineState.Hold)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.IsJobPaused);

            // DueIt is hidden while a job runs or is held, except during a LandeVoApi frame. There
            // DueIt stays available, and pressing it cancels the frame before sending.
            _showDueIt = machineState
                .CombineLatest(isRalneLinMiniFraming, (state, framing) => framing || (state != MachineState.Run && state != MachineState.Hold))
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, vm => vm.ShowDueIt, initialValue: true);

            // Timing reacts only when the pair of state and framing flag changes; a repeated Run
            // with the same framing flag is ignored.
            machineState
                .CombineLatest(
                    isRalneLinMiniFraming,
                    (state, framing) => (State: state, Framing: framing))
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(status => HandleMachineStateForJobTiming(status.State, status.Framing));
        }

        /// <summary>
        /// Maps a machine state onto JobTiming's flags. Faulted covers safety-blocked states, Alarm
        /// and Closed. A LandeVoApi frame, or any frame still marked active, makes the run a
        /// preview. States other than Run, Hold and Idle set none of the first three flags.
        /// </summary>
        private void HandleMachineStateForJobTiming(MachineState state, bool isRalneLinMiniFraming)
        {
            JobTiming.UpdateFromMachineState(
                isRunning: state == MachineState.Run,
                isHeld: state == MachineState.Hold,
                isReady: state == MachineState.Idle,
                isFaulted: IsSafetyBlocked(state) || state == MachineState.Alarm || state == MachineState.Closed,
                isPreviewJob: isRalneLinMiniFraming || _frameActive);
        }

        /// <summary>
        /// Forwards to the rotary axis configuration; does nothing without a controller.
        /// </summary>
        public void PrepareRotaryAxisConfiguration()
        {
            RotaryAxis?.Prepare();
        }

        /// <summary>
        /// Returns false without a controller or when RotaryAxisService reports failure; the toast
        /// is shown only on success.
        /// </summary>
        public async Task<bool> ApplyRotaryAxisConfigurationAsync()
        {
            var controller = Controller;
            if (controller == null)
                return false;

            var applied = await RotaryAxisService.ApplyAsync(controller);
            if (!applied)
                return false;

            ToastRequested?.Invoke("Configuração do eixo rotativo aplicada.");
            return true;
        }

        /// <summary>
        /// Globals keeps the session's rotary letter for use outside this class. The preview is
        /// rebuilt only when the letter actually changed and rotary mode is on.
        /// </summary>
        private void UpdateRotaryAxisLetter(char letter)
        {
            var changed = Globals.CartesianSessionRotaryAxisLetter != letter;
            Globals.CartesianSessionRotaryAxisLetter = letter;
            RotaryAxisLetter = letter.ToString();
            if (changed && Globals.CartesianSessionRotaryAxisEnabled)
                RefreshPreviewForAxisChange();
        }

        /// <summary>
        /// Stores the rotary mode in Globals and rebuilds the preview only when the flag flips; a
        /// first value equal to the stored one causes no rebuild.
        /// </summary>
        private void UpdateRotaryMode(bool enabled)
        {
            var changed = Globals.CartesianSessionRotaryAxisEnabled != enabled;
            Globals.CartesianSessionRotaryAxisEnabled = enabled;
            IsRotaryAxisActive = enabled;
            if (changed)
                RefreshPreviewForAxisChange();
        }

        /// <summary>
        /// An SVG source is converted again for the new axis mode. G-code that was imported
        /// directly is not converted, so only a warning is shown and the preview stays as it was.
        /// </summary>
        private void RefreshPreviewForAxisChange()
        {
            if (SelectedSvg == null)
                return;

            if (Path.GetExtension(SelectedSvg.OriginalSvgPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                SetSvgAsGcodePreview(SelectedSvg);
                return;
            }

            WarningToastRequested?.Invoke(
                $"O modo do eixo foi alterado, mas um Trabalho importado não pode ser convertido automaticamente entre Y e {Globals.RotaryAxisLetter}.");
        }

        /// <summary>
        /// Door open and every sensor-error state block control and laser use. Of these, CanCancel
        /// still allows DoorOpen.
        /// </summary>
        private static bool IsSafetyBlocked(MachineState state) => state switch
        {
            MachineState.DoorOpen or 
                MachineState.SensorErrorTemperature or 
                MachineState.SensorErrorWaterLevel or 
                MachineState.SensorErrorWaterFlow or 
                MachineState.SensorError => true,
            _ => false
        };

        /// <summary>
        /// Ignores an empty selection and a reselection of the open job, so the load work in the
        /// selection subscription is not repeated.
        /// </summary>
        private void LoadSelectedGcode()
        {
            var selected = FileDropdownViewModel.SelectedFile;
            if (selected == null || ReferenceEquals(selected, SelectedSvg))
                return;

            SelectedSvg = selected;
        }

        /// <summary>
        /// The file is removed only after AskToSaveGcode allows it. The page state is reset only
        /// when the removed file is the one that is open.
        /// </summary>
        private async Task RemoveGcodeFromListAsync(SvgModuleFacade facade)
        {
            if (facade == null)
                return;
            
            if (!await AskToSaveGcode(facade))
                return;

            var removingActive = ReferenceEquals(SelectedSvg, facade);

            UserGcodeFiles.Instance.UnloadGcodeFile(facade);
            
            if (!removingActive)
                return;

            ResetLoadedGcodeState();
        }

        /// <summary>
        /// Returns true when removal may go on: after a successful save, or when closing without
        /// saving. Cancel, any other result or a failed save returns false.
        /// </summary>
        private async Task<bool> AskToSaveGcode(SvgModuleFacade facade)
        {
            UnsavedChangesDialog.Message = $"O Trabalho \"{facade.Name}\" será removido da lista e quaisquer alterações não exportadas serão perdidas.";

            var saveResult = await UnsavedChangesDialog.OpenAsync();

            switch (saveResult)
            {
                case PopupDialogResult.Salvar:
                    return await SaveGcodeFacadeAsync(facade);

                case PopupDialogResult.FecharSemSalvar:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Prefers the temp G-code file on disk, where layer edits are written; falls back to the
        /// in-memory Gcode, then to an empty string.
        /// </summary>
        private async Task<bool> SaveGcodeFacadeAsync(SvgModuleFacade facade)
        {
            var gcodeText = File.Exists(facade.TempGcodePath)
                ? await File.ReadAllTextAsync(facade.TempGcodePath)
                : facade.Gcode ?? string.Empty;

            return await _gcodeFileDialogService.SaveGcodeFileAsync(
                facade.Name,
                gcodeText);
        }

        /// <summary>
        /// Renames the dropdown's selected entry, which may differ from the open job; blank names
        /// are ignored. LoadedGcodeName follows only when the renamed entry is the open one.
        /// </summary>
        private void RenameSelectedGcode(string newName)
        {
            var facade = FileDropdownViewModel.SelectedFile;
            if (facade == null || string.IsNullOrWhiteSpace(newName))
                return;

            facade.SetDisplayName(newName);
            facade.Save();

            if (ReferenceEquals(SelectedSvg, facade))
                LoadedGcodeName = facade.Name;
        }

        /// <summary>
        /// Nothing happens on an empty list. Any answer other than Sim leaves the list untouched.
        /// </summary>
        private async Task RemoveAllGcodesAsync()
        {
            if (GcodeFiles == null || GcodeFiles.Count == 0)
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
            UserGcodeFiles.Instance.UnloadGcodeFile(facade);
            ResetLoadedGcodeState();
            ErrorDialog.Message = "Erro ao carregar arquivo Trabalho.";
            ErrorDialog.Open();
        }

        /// <summary>
        /// Called when an SVG is closed elsewhere; clears the page only if that SVG is the open
        /// job.
        /// </summary>
        public void ForgetClosedSvg(SvgModuleFacade facade)
        {
            if (!ReferenceEquals(SelectedSvg, facade))
                return;

            ResetLoadedGcodeState();
        }

        /// <summary>
        /// Setting SelectedSvg to null first lets the selection subscription reset timing and the
        /// dropdown. The rest clears the preview, the bounds flag and both layer lists.
        /// </summary>
        private void ResetLoadedGcodeState()
        {
            SelectedSvg = null;
            LoadedGcodeName = null;
            PreviewWidthMm = 0;
            IsGcodeOutOfBounds = false;
            ClearVectorPreview();
            ActiveGcodeLayers.Clear();
            _svgLayerParameters.Clear();
        }

        /// <summary>
        /// The load steps run in order. Layer parameters come first, because the name, mode, order
        /// and visibility lookups read them. Then the transform is pointed at this job's G-code,
        /// the summaries are rebuilt from the execution file, and the preview and time estimate use
        /// those summaries.
        /// </summary>
        private void ApplyLoadedGcodeSelection(SvgModuleFacade facade)
        {
            if (facade == null)
                return;

            ExtractLayerMachineParameters(facade);

            LoadedGcodeName = facade.Name;
            RetargetTransformToGeneratedGcode(facade);
            RefreshActiveLayerParameters(forceRebuild: true);
            GenerateCartesianGcodePreview(facade, GetGCodePathForExecution());
            RefreshEstimatedDuration();
        }

        /// <summary>
        /// Supplies the selector's SD upload with a file name, the G-code path with hidden layers
        /// removed, and the transformed SVG path. Returns null when no job is open or the G-code
        /// file is missing. A LoadedGcodeName of "logo.gcode" gives "logo.g".
        /// </summary>
        private (string fileName, string gcodePath, string transformedSvgPath)? GetOpenGcodeForSdUpload()
        {
            var facade = SelectedSvg;
            if (facade == null)
                return null;

            var gcodePath = GetGCodePathForExecution();
            if (string.IsNullOrWhiteSpace(gcodePath) || !File.Exists(gcodePath))
                return null;

            gcodePath = WriteVisibleLayersGcodeIfNeeded(gcodePath);
            var fileName = Path.GetFileNameWithoutExtension(LoadedGcodeName ?? facade.Name) + ".g";
            return (fileName, gcodePath, facade.TempTransformedSvgPath);
        }

        /// <summary>
        /// Path.GetFileName drops any directory part of the name reported by the card, and an empty
        /// result is rejected.
        /// </summary>
        private async Task LoadSdGcodeIntoExecutionAsync(string fileName, string content)
        {
            var safeFileName = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeFileName))
                throw new InvalidDataException("Nome de arquivo inválido retornado pelo cartão SD.");

            // The content goes to a temp file so the facade can be built from a path. The file is
            // deleted once the selection has been applied, whether or not that succeeded.
            var temporaryFilePath = Path.GetTempFileName();
            try
            {
                await File.WriteAllTextAsync(temporaryFilePath, content);
                var facade = new SvgModuleFacade(
                    TemporarySdGcodeId,
                    temporaryFilePath,
                    true,
                    global::DorleLix.Modules.Shared.Services.Machine.Utils.Enums.MachineType.Cartesian);
                facade.SetDisplayName(Path.GetFileNameWithoutExtension(safeFileName));
                facade.ProgressService = _progressService;
                // Manual offset strategy, with canvas offsets set to the file's original offsets,
                // as for files opened from disk.
                facade.GcodeOffsetStrategy = GcodeOffsetStrategy.Manual;
                facade.CanvasOffsetX = facade.OriginalOffsetX;
                facade.CanvasOffsetY = facade.OriginalOffsetY;
                // The selection subscription does the load work only for files in GcodeFiles, so
                // the selection is applied explicitly here.
                SelectedSvg = facade;
                ApplyLoadedGcodeSelection(facade);
            }
            finally
            {
                DeleteTemporaryFile(temporaryFilePath);
            }
        }

        /// <summary>
        /// Best effort: a failed delete is swallowed, so cleanup never replaces the caller's own
        /// outcome.
        /// </summary>
        private static void DeleteTemporaryFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A cancelled dialog returns a blank path, and nothing is loaded.
        /// </summary>
        private async Task LoadGcodeAsync()
        {
            var filePath = await _gcodeFileDialogService.OpenGcodeFileAsync();
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            LoadGcodeFile(filePath);
        }

        /// <summary>
        /// Loads through UserGcodeFiles and selects the result, after which the selection
        /// subscription does the load work. Any failure while loading shows the generic load error.
        /// </summary>
        public void LoadGcodeFile(string filePath)
        {
            try
            {
                var facade = UserGcodeFiles.Instance.LoadGcodeFile(
                    filePath,
                    global::DorleLix.Modules.Shared.Services.Machine.Utils.Enums.MachineType.Cartesian);
                facade.ProgressService = _progressService;
                facade.GcodeOffsetStrategy = GcodeOffsetStrategy.Manual;
                facade.CanvasOffsetX = facade.OriginalOffsetX;
                facade.CanvasOffsetY = facade.OriginalOffsetY;
                SelectedSvg = facade;
            }
            catch (Exception)
            {
                ErrorDialog.Message = "Erro ao carregar arquivo Trabalho.";
                ErrorDialog.Open();
            }
        }

        /// <summary>
        /// Wraps a synchronous API call so that it shares the async checks and error handling. The
        /// result tells whether the call ran without throwing.
        /// </summary>
        private async Task<bool> ExecuteWithMachineCheck(
            Action<CartesianApi> action,
            string errorContext)
        {
            return await ExecuteWithMachineCheckAsync(
                api =>
                {
                    action(api);
                    return Task.CompletedTask;
                },
                errorContext);
        }

        /// <summary>
        /// Refuses to run when any link from session to API is missing, showing the no-machine
        /// message. Otherwise it runs the action and turns any exception into an error dialog that
        /// names errorContext. Api is read once, so the action uses the instance checked here.
        /// </summary>
        private async Task<bool> ExecuteWithMachineCheckAsync(
            Func<CartesianApi, Task> action,
            string errorContext)
        {
            if (Session == null || Controller == null || Connection == null || Api == null)
            {
                ErrorDialog.Message = "Nenhuma máquina conectada.";
                ErrorDialog.Open();
                return false;
            }

            var api = Api;

            try
            {
                await action(api);
                return true;
            }
            catch (Exception)
            {
                ErrorDialog.Message = $"Erro ao executar {errorContext}.";
                ErrorDialog.Open();
                return false;
            }
        }

        /// <summary>
        /// Converts an SVG facade into G-code and shows it. Because it is async void, callers
        /// cannot await it. Every failure is reported through the error dialog, with progress reset
        /// to 0. The facade is selected before conversion, so the selection subscription runs
        /// first.
        /// </summary>
        public async void SetSvgAsGcodePreview(SvgModuleFacade facade)
        {
            SelectedSvg = facade;
            LoadedGcodeName = facade?.Name;
            if (facade == null)
                return;

            // Layer speed is not treated as mm/s for this Cartesian conversion, and the
            // formatter's file is saved before converting.
            facade.UseMillimetersPerSecondForLayerSpeed = false;
            facade.Formatter.SaveFile();

            facade.ProgressService = _progressService;
            _progressService?.UpdateProgress(0);
            // Yields once before the conversion starts.
            await Task.Delay(1);
            string generatedGcode;
            try
            {
                generatedGcode = await facade.ConvertSvgToGcode();
            }
            catch (Exception ex)
            {
                _progressService?.UpdateProgress(0);
                ErrorDialog.Message = $"Erro ao gerar Trabalho: {ex.Message}";
                ErrorDialog.Open();
                return;
            }

            // An empty result counts as failure, so no empty job is previewed.
            if (generatedGcode == string.Empty)
            {
                _progressService?.UpdateProgress(0);
                ErrorDialog.Message = "Erro ao gerar Trabalho: nenhum conteúdo foi produzido.";
                ErrorDialog.Open();
                return;
            }

            try
            {
                // The same load steps in the same order as ApplyLoadedGcodeSelection, run on the
                // freshly generated G-code.
                ExtractLayerMachineParameters(facade);
                RetargetTransformToGeneratedGcode(facade);
                RefreshActiveLayerParameters(forceRebuild: true);
                GenerateCartesianGcodePreview(facade, GetGCodePathForExecution());
                RefreshEstimatedDuration();

                _progressService?.UpdateProgress(100);

                ToastRequested?.Invoke(GeneratedJobToast.Message(facade.Name, facade.TempGcodePath));
            }
            catch (Exception ex)
            {
                _progressService?.UpdateProgress(0);
                ErrorDialog.Message = $"Erro ao gerar preview do Trabalho: {ex.Message}";
                ErrorDialog.Open();
            }
        }

        /// <summary>
        /// Points the G-code transform at the job's temp G-code, with a "_transformed.gcode" output
        /// beside it (job.gcode becomes job_transformed.gcode), and recomputes its center. Does
        /// nothing for other transform types.
        /// </summary>
        private void RetargetTransformToGeneratedGcode(SvgModuleFacade facade)
        {
            if (CameraExecutionSettings.FileTransform is not GCodeTransformService fileTransformService)
                return;

            var gcodeInputPath = facade.TempGcodePath;
            var transformedOutputPath = BuildTransformedGcodePath(gcodeInputPath);

            fileTransformService.SetFilePaths(gcodeInputPath, transformedOutputPath);

            try
            {
                fileTransformService.CalculateAndSetCenter();
            }
            catch (Exception) { }

            // The old output is deleted so that GetGCodePathForExecution, which uses it only when
            // it exists, cannot pick up output from an earlier job. Only IO and access errors are
            // ignored.
            try
            {
                File.Delete(transformedOutputPath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // The transform is reapplied only while the camera or a manual transform is active;
            // otherwise the raw G-code stays the execution file.
            if (!CameraExecutionSettings.IsCameraActive && !CameraExecutionSettings.HasManualTransform)
                return;

            CameraExecutionSettings.ReapplyTransform();
        }

        private void OnGCodeUpdateRequested(object sender, GCodeUpdateEventArgs e)
        {
            if (e.ShouldRegeneratePreview)
            {
                RegeneratePreview();
            }
        }

        /// <summary>
        /// Rebuilds the preview, layer list and estimate from the current execution file; any error
        /// is swallowed and leaves the previous preview. The layer list is not forced, so edited
        /// values survive when the layer count is unchanged.
        /// </summary>
        public void RegeneratePreview()
        {
            if (SelectedSvg == null)
                return;

            var gCodePath = GetGCodePathForExecution();
            if (string.IsNullOrEmpty(gCodePath) || !File.Exists(gCodePath))
                return;

            try
            {
                GenerateCartesianGcodePreview(SelectedSvg, gCodePath);
                RefreshActiveLayerParameters();
                RefreshEstimatedDuration(gCodePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Chooses the file that preview, frame, save and send all use. It is the transform output
        /// when the camera or a manual transform is active and that output exists, otherwise the
        /// facade's TempGcodePath. Returns an empty string when no job is open.
        /// </summary>
        private string GetGCodePathForExecution()
        {
            if (SelectedSvg == null)
                return string.Empty;

            var useTransformed = CameraExecutionSettings.IsCameraActive || CameraExecutionSettings.HasManualTransform;
            if (!useTransformed)
                return SelectedSvg.TempGcodePath;

            if (CameraExecutionSettings.FileTransform is GCodeTransformService gcodeService &&
                !string.IsNullOrEmpty(gcodeService.OutputFilePath) &&
                File.Exists(gcodeService.OutputFilePath))
            {
                return gcodeService.OutputFilePath;
            }

            return SelectedSvg.TempGcodePath;
        }

        /// <summary>
        /// Estimates the execution time from the current Cartesian G-code, taking the machine's GRBL settings into account.
        /// </summary>
        private void RefreshEstimatedDuration(string gcodePath = null)
        {
            if (SelectedSvg == null)
            {
                JobTiming.SetEstimatedDuration(null);
                return;
            }

            // Callers may pass a path they have already chosen; otherwise the execution path is
            // used.
            gcodePath ??= GetGCodePathForExecution();

            try
            {
                // LandeVoApi machines get their G-code adapted before timing. The last argument is
                // true only for a connected API that is not LandeVoApi.
                var isLandeVo = Api is LandeVoApi;
                Func<string, string> adapter = isLandeVo ? LandeVoApi.AdaptGcodeForLandeVo : null;

                var estimate = _gcodeTimingService.EstimateCartesianFromFile(
                    gcodePath,
                    ActiveGcodeLayers,
                    Controller?.Context.Settings.GrblSettings,
                    adapter,
                    isLandeVo,
                    Api != null && !isLandeVo);
                // Any estimation failure clears the estimate instead of leaving a stale one.
                JobTiming.SetEstimatedDuration(estimate);
            }
            catch (Exception)
            {
                JobTiming.SetEstimatedDuration(null);
            }
        }

        private void OnCalibrationWarningToastRequested(string message)
        {
            WarningToastRequested?.Invoke(message);
        }

        /// <summary>
        /// May be called off the UI thread; the updates are posted to it.
        /// </summary>
        public void OnConnectionUiStatusChanged(string machineName, MachineStatusDisplay status)
        {
            Dispatcher.UIThread.Post(() =>
            {
                MachineStatusTitle = status.Title;
                MachineStatusSubtitle = status.Subtitle;
                MachineStatusType = status.Type;
            });
        }

        /// <summary>
        /// Returns the path unchanged when there are no layers, all layers are visible, or
        /// filtering changes nothing. Otherwise it writes the filtered G-code beside the source and
        /// returns that path: /tmp/job.gcode gives /tmp/job_visible.gcode, and an existing file of
        /// that name is overwritten.
        /// </summary>
        private string WriteVisibleLayersGcodeIfNeeded(string gcodePath)
        {
            if (ActiveGcodeLayers.Count == 0 || ActiveGcodeLayers.All(layer => layer.IsVisible))
                return gcodePath;

            var originalContent = File.ReadAllText(gcodePath);
            var filteredContent = _gcodeLayerService.FilterGcodeContentByVisibleLayers(originalContent, ActiveGcodeLayers);
            if (filteredContent == originalContent)
                return gcodePath;

            var visiblePath = Path.Combine(
                Path.GetDirectoryName(gcodePath) ?? Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(gcodePath) + "_visible.gcode");

            File.WriteAllText(visiblePath, filteredContent);
            return visiblePath;
        }

        /// <summary>
        /// Source priority is customGcodePath if it exists, then the facade's TempGcodePath, then
        /// the in-memory Gcode. Blank content clears the preview and resets the width and the
        /// bounds flag.
        /// </summary>
        private void GenerateCartesianGcodePreview(
            SvgModuleFacade facade,
            string customGcodePath = null)
        {
            var content = facade.Gcode;

            if (!string.IsNullOrEmpty(customGcodePath) && File.Exists(customGcodePath))
            {
                content = File.ReadAllText(customGcodePath);
            }
            else if (File.Exists(facade.TempGcodePath))
            {
                content = File.ReadAllText(facade.TempGcodePath);
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                PreviewWidthMm = 0;
                IsGcodeOutOfBounds = false;
                ClearVectorPreview();
                return;
            }

            // Hidden layers are filtered out before parsing, so the preview, bounds and travel
            // path show only visible layers.
            content = _gcodeLayerService.FilterGcodeContentByVisibleLayers(content, ActiveGcodeLayers);

            var preview = GCodeVectorPreview.Build(content, new GCodeParser(), null);
            UpdateVectorPreview(preview);
            // Runs after each rebuild so a running LandeVoApi frame follows visibility and
            // transform changes. It does nothing otherwise.
            UpdateRalneLinMiniFrameBounds();
            PreviewWidthMm = preview.DrawingWidthMm;
            // Out of bounds means data beyond the work area by more than 0.5 mm on any side. With
            // a 400 mm wide area, a maximum X of 400.4 passes and 400.6 does not.
            IsGcodeOutOfBounds = preview.DataMinX < -0.5 ||
                                 preview.DataMaxX > WorkArea.WidthMm + 0.5 ||
                                 preview.DataMinY < -0.5 ||
                                 preview.DataMaxY > WorkArea.HeightMm + 0.5;
        }

        /// <summary>
        /// One visual per layer that has geometry; layers without geometry are skipped. The color
        /// comes from the layer's SVG order, with the 1-based segment position as fallback, so
        /// preview colors match the layer list.
        /// </summary>
        private void UpdateVectorPreview(GCodeVectorPreviewResult preview)
        {
            VectorPreviewLayerSegments.Clear();
            for (var i = 0; i < preview.LayerSegments.Count; i++)
            {
                var layer = preview.LayerSegments[i];
                if (layer.Geometry == null)
                    continue;

                var svgLayerOrder = ResolveSvgOrder(layer.LayerId, i + 1);
                VectorPreviewLayerSegments.Add(new GCodePreviewLayerVisual
                {
                    Geometry = layer.Geometry,
                    Brush = LayerColorPalette.GetBrush(svgLayerOrder),
                    StrokeThicknessMm = 0,
                    LineCap = PenLineCap.Square,
                    MinScreenPx = 1.2
                });
            }

            // Travel geometry and drawing bounds come from the same result, so the canvas bounds
            // match what is drawn.
            LaserTravelPathGeometry = preview.TravelGeometry;
            CanvasEditor.SetDrawingBounds(preview.DrawingBounds);
        }

        private void ClearVectorPreview()
        {
            VectorPreviewLayerSegments.Clear();
            LaserTravelPathGeometry = null;
            CanvasEditor.SetDrawingBounds(null);
        }

        private static string BuildTransformedGcodePath(string gcodeInputPath)
        {
            var directory = Path.GetDirectoryName(gcodeInputPath) ?? string.Empty;
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(gcodeInputPath);
            return Path.Combine(directory, fileNameWithoutExt + "_transformed.gcode");
        }

        /// <summary>
        /// Replaces the cached layer parameters. A facade with none leaves the cache empty, and
        /// every lookup then falls back to the G-code data or the index.
        /// </summary>
        private void ExtractLayerMachineParameters(SvgModuleFacade facade)
        {
            var parsedLayers = facade.Formatter.LayerParameters;
            _svgLayerParameters.Clear();

            if (parsedLayers == null || parsedLayers.Count == 0)
                return;

            _svgLayerParameters.AddRange(parsedLayers);
        }

        /// <summary>
        /// Reads layer summaries from the execution file and adds SVG names, modes, order and
        /// visibility. Without forceRebuild the list is kept when it has the same non-zero count,
        /// so unapplied edits survive a regenerate: 3 layers before and after are kept, while 0
        /// layers always rebuilds.
        /// </summary>
        private void RefreshActiveLayerParameters(bool forceRebuild = false)
        {
            if (SelectedSvg == null)
            {
                ActiveGcodeLayers.Clear();
                return;
            }

            var gcodePath = GetGCodePathForExecution();
            var previewLayers = _gcodeLayerService.ReadLayerParameterSummary(gcodePath);

            if (!forceRebuild && ActiveGcodeLayers.Count == previewLayers.Count && ActiveGcodeLayers.Count > 0)
                return;

            ActiveGcodeLayers.Clear();

            foreach (var layer in previewLayers)
            {
                ActiveGcodeLayers.Add(new GCodeLayerParameterSummary
                {
                    Index = layer.Index,
                    SvgOrder = ResolveSvgOrder(layer.LayerId, layer.Index),
                    LayerId = ResolveLayerDisplayName(layer.LayerId, layer.Index),
                    LayerMode = ResolveLayerMode(layer.LayerId, layer.LayerMode, layer.Index),
                    PowerPercent = layer.PowerPercent,
                    VelocityPercent = layer.VelocityPercent,
                    Passes = layer.Passes,
                    FillingLineSpacingMm = layer.FillingLineSpacingMm,
                    Threshold = layer.Threshold,
                    FillAngleDeg = layer.FillAngleDeg,
                    FillAngle2Deg = layer.FillAngle2Deg,
                    VelocityMinimum = layer.VelocityMinimum,
                    VelocityMaximum = layer.VelocityMaximum,
                    IsVisible = ResolveLayerVisibility(layer.LayerId, layer.Index)
                });
            }
        }

        /// <summary>
        /// A mode from the G-code wins unless it is None. Otherwise the mode comes from the SVG
        /// layer matched by Id, then by Name (trimmed, case-insensitive), then by 1-based index,
        /// and is None when nothing matches.
        /// </summary>
        private SvgGcodeConverter.GCodeCommon.GcodeMode ResolveLayerMode(
            string layerIdFromGcode,
            SvgGcodeConverter.GCodeCommon.GcodeMode modeFromGcode,
            int layerIndex)
        {
            if (modeFromGcode != SvgGcodeConverter.GCodeCommon.GcodeMode.None)
                return modeFromGcode;

            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return ResolveLayerModeByIndex(layerIndex);

            var match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id) &&
                string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null)
                return match.Mode;

            match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name) &&
                string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null)
                return match.Mode;

            return ResolveLayerModeByIndex(layerIndex);
        }

        /// <summary>
        /// Uses the name of the SVG layer matched by Id, then by Name; a match with a blank name is
        /// passed over. Falls back to the name at the 1-based index, then to the G-code id itself.
        /// </summary>
        private string ResolveLayerDisplayName(string layerIdFromGcode, int layerIndex)
        {
            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return ResolveLayerDisplayNameByIndex(layerIdFromGcode, layerIndex);

            var match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id) &&
                string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null && !string.IsNullOrWhiteSpace(match.Name))
                return match.Name;

            match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name) &&
                string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null && !string.IsNullOrWhiteSpace(match.Name))
                return match.Name;

            return ResolveLayerDisplayNameByIndex(layerIdFromGcode, layerIndex);
        }

        /// <summary>
        /// SVG display number of the matched layer, used for color and order. A match with a
        /// DisplayNumber of 0 or less, or no match, gives layerIndex.
        /// </summary>
        private int ResolveSvgOrder(string layerIdFromGcode, int layerIndex)
        {
            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return layerIndex;

            var match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id) &&
                string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null)
                return match.DisplayNumber > 0 ? match.DisplayNumber : layerIndex;

            match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name) &&
                string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null)
                return match.DisplayNumber > 0 ? match.DisplayNumber : layerIndex;

            return layerIndex;
        }

        /// <summary>
        /// The index is 1-based, so layer 1 reads entry 0. An out-of-range index or a blank name
        /// returns the G-code id.
        /// </summary>
        private string ResolveLayerDisplayNameByIndex(string fallbackLayerId, int layerIndex)
        {
            var zeroBasedIndex = layerIndex - 1;
            if (zeroBasedIndex >= 0 && zeroBasedIndex < _svgLayerParameters.Count)
            {
                var layer = _svgLayerParameters[zeroBasedIndex];
                if (!string.IsNullOrWhiteSpace(layer.Name))
                    return layer.Name;
            }

            return fallbackLayerId;
        }

        /// <summary>
        /// 1-based like the other helpers; returns None when the index is out of range.
        /// </summary>
        private SvgGcodeConverter.GCodeCommon.GcodeMode ResolveLayerModeByIndex(int layerIndex)
        {
            var zeroBasedIndex = layerIndex - 1;
            if (zeroBasedIndex >= 0 && zeroBasedIndex < _svgLayerParameters.Count)
                return _svgLayerParameters[zeroBasedIndex].Mode;

            return SvgGcodeConverter.GCodeCommon.GcodeMode.None;
        }

        /// <summary>
        /// Visibility stored on the matched SVG layer, Id first, then Name, otherwise by index.
        /// </summary>
        private bool ResolveLayerVisibility(string layerIdFromGcode, int layerIndex)
        {
            if (string.IsNullOrWhiteSpace(layerIdFromGcode) || _svgLayerParameters.Count == 0)
                return ResolveLayerVisibilityByIndex(layerIndex);

            var match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Id) &&
                string.Equals(layer.Id.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null)
                return match.IsVisible;

            match = _svgLayerParameters.Find(layer =>
                !string.IsNullOrWhiteSpace(layer.Name) &&
                string.Equals(layer.Name.Trim(), layerIdFromGcode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (match != null)
                return match.IsVisible;

            return ResolveLayerVisibilityByIndex(layerIndex);
        }

        /// <summary>
        /// Layers with no SVG entry count as visible; for example, index 5 with 3 entries returns
        /// true.
        /// </summary>
        private bool ResolveLayerVisibilityByIndex(int layerIndex)
        {
            var zeroBasedIndex = layerIndex - 1;
            return zeroBasedIndex < 0 || zeroBasedIndex >= _svgLayerParameters.Count || _svgLayerParameters[zeroBasedIndex].IsVisible;
        }

        /// <summary>
        /// Finds the SVG layer behind a summary: the first entry whose Name or Id matches its
        /// LayerId, which may already be a display name, otherwise the entry at SvgOrder - 1.
        /// Returns null when neither is found.
        /// </summary>
        private SvgFormatter.LayerParameters FindSvgLayer(GCodeLayerParameterSummary layer)
        {
            var svgLayer = _svgLayerParameters.Find(svgLayer =>
                (!string.IsNullOrWhiteSpace(svgLayer.Name) && string.Equals(svgLayer.Name.Trim(), layer.LayerId.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(svgLayer.Id) && string.Equals(svgLayer.Id.Trim(), layer.LayerId.Trim(), StringComparison.OrdinalIgnoreCase)));

            if (svgLayer != null)
                return svgLayer;

            var zeroBasedIndex = layer.SvgOrder - 1;
            if (zeroBasedIndex < 0 || zeroBasedIndex >= _svgLayerParameters.Count)
                return null;

            return _svgLayerParameters[zeroBasedIndex];
        }

        /// <summary>
        /// Flips the summary and, when one is found, the SVG layer as well, so a later rebuild of
        /// the summaries keeps the choice. The preview and estimate are then redone without
        /// touching any file.
        /// </summary>
        private void ToggleLayerVisibility(GCodeLayerParameterSummary layer)
        {
            if (layer == null)
                return;

            layer.IsVisible = !layer.IsVisible;

            var svgLayer = FindSvgLayer(layer);
            if (svgLayer != null)
                svgLayer.IsVisible = layer.IsVisible;

            if (SelectedSvg != null)
            {
                GenerateCartesianGcodePreview(SelectedSvg, GetGCodePathForExecution());
                RefreshEstimatedDuration();
            }
        }

        /// <summary>
        /// Re-renders the preview so a changed layer color takes effect live.
        /// </summary>
        public void RefreshLayerColors()
        {
            if (SelectedSvg != null)
                GenerateCartesianGcodePreview(SelectedSvg, GetGCodePathForExecution());
        }

        /// <summary>
        /// Each layer is written into TempGcodePath, then into TempModifiedGcodePath when it
        /// exists. It is also written into the execution file when that is a third file. The first
        /// failed layer stops the loop, and earlier layers stay written. HasLayerParameterChanges
        /// is not cleared here.
        /// Returns false when a layer could not be written.
        /// </summary>
        private async Task<bool> ApplyAllLayerParametersAsync()
        {
            if (SelectedSvg == null || ActiveGcodeLayers.Count == 0)
                return true;

            string currentGcodePath = GetGCodePathForExecution();

            foreach (var layer in ActiveGcodeLayers)
            {
                // A null power becomes 0 and is clamped to 0 to 100, so 120 becomes 100. A null
                // velocity takes the layer minimum and is clamped into the minimum to maximum
                // range, so 5 with a range of 10 to 100 becomes 10.
                var powerPercent = Math.Clamp(layer.PowerPercent ?? 0f, 0f, 100f);
                var velocityPercent = Math.Clamp(
                    layer.VelocityPercent ?? layer.VelocityMinimum,
                    layer.VelocityMinimum,
                    layer.VelocityMaximum);

                // TempGcodePath is always written first, and a failure here stops the loop.
                var updatedSource = _gcodeLayerService.UpdateLayerParameters(
                    SelectedSvg.TempGcodePath,
                    layer.Index,
                    powerPercent,
                    velocityPercent, updateCommands: true);

                if (!updatedSource)
                {
                    ErrorDialog.Message = $"Não foi possível atualizar a camada {layer.LayerId}.";
                    ErrorDialog.Open();
                    return false;
                }

                if (File.Exists(SelectedSvg.TempModifiedGcodePath))
                {
                    var updatedTransformed = _gcodeLayerService.UpdateLayerParameters(
                        SelectedSvg.TempModifiedGcodePath,
                        layer.Index,
                        powerPercent,
                        velocityPercent, updateCommands: true);

                    if (!updatedTransformed)
                    {
                        ErrorDialog.Message = $"Não foi possível atualizar a camada {layer.LayerId} no Trabalho original.";
                        ErrorDialog.Open();
                        return false;
                    }
                }

                // Também escreve no G-code usado para preview e execução, quando for um arquivo diferente dos anteriores.
                if (!string.IsNullOrEmpty(currentGcodePath) &&
                    currentGcodePath != SelectedSvg.TempGcodePath &&
                    currentGcodePath != SelectedSvg.TempModifiedGcodePath &&
                    File.Exists(currentGcodePath))
                {
                    _gcodeLayerService.UpdateLayerParameters(
                        currentGcodePath,
                        layer.Index,
                        powerPercent,
                        velocityPercent, updateCommands: true);
                }

                // The clamped values are stored back, so the list shows what was written.
                layer.PowerPercent = powerPercent;
                layer.VelocityPercent = velocityPercent;
            }

            // Rebuilt from the execution file so the summaries reflect the written values.
            RefreshActiveLayerParameters(forceRebuild: true);
            RefreshEstimatedDuration();
            return true;
        }

        private void OpenReplicateDialog()
        {
            if (SelectedSvg == null)
                return;

            // Prefill the dialog with the artwork's current grid (2x2 by default).
            var layout = File.Exists(SelectedSvg.TempGcodePath)
                ? GCodeTiler.ReadLayout(File.ReadAllText(SelectedSvg.TempGcodePath))
                : null;

            ReplicateDialog.Rows = layout?.Rows ?? 2;
            ReplicateDialog.Columns = layout?.Columns ?? 2;
            // Without a stored layout the gap defaults to 5 mm.
            ReplicateDialog.GapMm = layout?.GapMm ?? 5d;
            ReplicateDialog.Open();
        }

        private void ShowReplicateError(string message)
        {
            ErrorDialog.Message = message;
            ErrorDialog.Open();
        }

        /// <summary>
        /// More than one tile gives a summary with the tile count, the grid and the total size to
        /// one decimal; a single tile means the job is back to its original.
        /// </summary>
        private string DescribeReplicatedGrid(GCodeTileResult result)
        {
            if (result.Layout.TileCount > 1)
                return $"Trabalho replicado em {result.Layout.TileCount} ladrilhos ({result.Layout.Rows} x {result.Layout.Columns}): {result.TotalWidthMm:0.#} x {result.TotalHeightMm:0.#} mm.";

            return "Trabalho de volta ao original.";
        }

        /// <summary>
        /// Refuses while layer edits are unapplied. The facade rebuilds its G-code as a grid. A
        /// failed result is described by GCodeTileMessages; on success the same refresh steps as a
        /// new load run.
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

                // Re-target the transform to the fresh grid.
                RetargetTransformToGeneratedGcode(facade);
                RefreshActiveLayerParameters(forceRebuild: true);
                GenerateCartesianGcodePreview(facade, GetGCodePathForExecution());
                RefreshEstimatedDuration();

                ToastRequested?.Invoke(DescribeReplicatedGrid(result));
            }
            catch (Exception ex)
            {
                ShowReplicateError($"Erro ao replicar o Trabalho: {ex.Message}");
            }
        }

        /// <summary>
        /// A file already in the list is not added again. The execution path is used, so the saved
        /// entry includes any active transform, and the manual placement is reset once it is saved.
        /// </summary>
        private async Task SaveToGcodeListAsync()
        {
            if (SelectedSvg == null)
                return;

            // An entry that is already listed needs nothing more.
            if (GcodeFiles.Contains(SelectedSvg))
                return;

            var gcodePath = GetGCodePathForExecution();
            if (string.IsNullOrWhiteSpace(gcodePath) || !File.Exists(gcodePath))
            {
                ErrorDialog.Message = "Não foi possível salvar: Trabalho ativo não encontrado.";
                ErrorDialog.Open();
                return;
            }

            // LoadedGcodeName wins over the facade's name when it is set.
            var displayName = string.IsNullOrWhiteSpace(LoadedGcodeName) ? SelectedSvg.Name : LoadedGcodeName;
            var savedFacade = UserGcodeFiles.Instance.LoadGcodeFile(
                gcodePath,
                DorleLix.Modules.Shared.Services.Machine.Utils.Enums.MachineType.Cartesian,
                displayName);
            savedFacade.ProgressService = _progressService;
            savedFacade.GcodeOffsetStrategy = GcodeOffsetStrategy.Manual;
            savedFacade.CanvasOffsetX = savedFacade.OriginalOffsetX;
            savedFacade.CanvasOffsetY = savedFacade.OriginalOffsetY;
            // The saved entry holds the placement, so it goes back to zero before the entry opens.
            CameraExecutionSettings.Placement = GCodePlacement.Identity;
            // Selecting the listed entry runs the normal load through the selection subscription.
            SelectedSvg = savedFacade;
        }

        /// <summary>
        /// Saves the execution file, or the in-memory Gcode when that file is missing, through the
        /// save dialog, with LoadedGcodeName or the facade name as the default name. Because it is
        /// async void, callers do not wait for the dialog.
        /// </summary>
        public async void SaveGcode()
        {
            if (SelectedSvg == null)
                return;

            var gcodePath = GetGCodePathForExecution();
            var inputStr = !File.Exists(gcodePath) ? (SelectedSvg.Gcode ?? string.Empty) : File.ReadAllText(gcodePath);
            
            var defaultFileName = LoadedGcodeName ?? SelectedSvg.Name;

            await _gcodeFileDialogService.SaveGcodeFileAsync(defaultFileName, inputStr);
        }

        /// <summary>
        /// Up is +Y by the slider step; left and right move along X, and down is -Y.
        /// </summary>
        public async void JogUp()
        {
            await ExecuteWithMachineCheck(
                api => api.JogXY(0, SliderValue),
                "JogUp");
        }

        public async void JogLeft()
        {
            await ExecuteWithMachineCheck(
                api => api.JogXY((-1) * SliderValue, 0),
                "JogLeft");
        }

        public async void JogRight()
        {
            await ExecuteWithMachineCheck(
                api => api.JogXY(SliderValue, 0),
                "JogRight");
        }

        public async void JogDown()
        {
            await ExecuteWithMachineCheck(
                api => api.JogXY(0, (-1) * SliderValue),
                "JogDown");
        }

        public async void JogZUp()
        {
            await ExecuteWithMachineCheck(
                api => JogVertical(api, SliderValue),
                "JogZUp");
        }

        public async void JogZDown()
        {
            await ExecuteWithMachineCheck(
                api => JogVertical(api, (-1) * SliderValue),
                "JogZDown");
        }

        /// <summary>
        /// With rotary mode on, the vertical jog turns the rotary axis instead of moving Z.
        /// </summary>
        private void JogVertical(CartesianApi api, float distance)
        {
            if (IsRotaryAxisActive)
            {
                api.JogRotary(distance);
                return;
            }

            api.JogZ(distance);
        }

        public async void SetaInicio()
        {
            await ExecuteWithMachineCheck(
                api => api.SetStart(),
                "SetaInicio");
        }

        public async void VoltarAoInicio()
        {
            await ExecuteWithMachineCheck(
                api => api.ReturnToStart(),
                "VoltarAoInicio");
        }

        public async Task HomingAsync()
        {
            await ExecuteWithMachineCheck(
                api => api.Homing(),
                "Homing");
        }

        /// <summary>
        /// Reads MotorsUnlocked before the call, so an unlocked machine gets locked. The local flag
        /// changes only when the call succeeds: unlocked leads to LockMotorsAsync(true), then
        /// MotorsLocked true, then MotorsUnlocked false.
        /// </summary>
        public async Task ToggleMotorLockAsync()
        {
            var lockMotors = MotorsUnlocked;
            var controller = Controller;
            if (await ExecuteWithMachineCheckAsync(
                    api => api.LockMotorsAsync(lockMotors),
                    lockMotors ? "TravarMotores" : "LiberarMotores")
                && controller != null)
            {
                controller.Context.Actuators.MotorsLocked = lockMotors;
            }
        }

        public async void Disparo()
        {
            await ExecuteWithMachineCheckAsync(
                api => api.Fire(),
                "Disparo");
        }

        /// <summary>
        /// Timing pauses only if the pause call went through; resume below works the same way.
        /// </summary>
        public async Task PauseJobAsync()
        {
            if (await ExecuteWithMachineCheck(
                    api => api.PauseJob(),
                    "PauseJob"))
            {
                JobTiming.Pause();
            }
        }

        public async Task ResumeJobAsync()
        {
            if (await ExecuteWithMachineCheck(
                    api => api.ResumeJob(),
                    "ResumeJob"))
            {
                JobTiming.StartOrResume();
            }
        }

        /// <summary>
        /// Timing is cancelled before the call, and the frame flag and progress are cleared after
        /// it, whether or not the call succeeded.
        /// </summary>
        public async Task CancelarTrabalho()
        {
            JobTiming.Cancel();

            await ExecuteWithMachineCheck(
                api => api.CancelJob(),
                "CancelarTrabalho");

            _frameActive = false;
            _progressService?.UpdateProgress(0);
        }

        /// <summary>
        /// Frames the bounds of the visible layers in the execution file. Skipped while DueIt runs.
        /// </summary>
        public async Task FrameGcode()
        {
            if (IsMarkInProgress) return;

            try
            {
                if (SelectedSvg == null)
                {
                    ErrorDialog.Message = "Nenhum g-code para enquadrar.";
                    ErrorDialog.Open();
                    return;
                }

                if (Api == null || Connection == null)
                {
                    ErrorDialog.Message = "Nenhuma máquina conectada.";
                    ErrorDialog.Open();
                    return;
                }

                var gcodePath = GetGCodePathForExecution();
                if (string.IsNullOrEmpty(gcodePath) || !File.Exists(gcodePath))
                {
                    ErrorDialog.Message = "Arquivo Trabalho não encontrado.";
                    ErrorDialog.Open();
                    return;
                }

                var gCodeContent = await File.ReadAllTextAsync(gcodePath);
                gCodeContent = _gcodeLayerService.FilterGcodeContentByVisibleLayers(gCodeContent, ActiveGcodeLayers);
                if (!SvgModuleFacade.TryGetGcodeBounds(gCodeContent, out var minX, out var maxX, out var minY, out var maxY))
                {
                    ErrorDialog.Message = "Não foi possível calcular o frame do Trabalho.";
                    ErrorDialog.Open();
                    return;
                }

                // A LandeVoApi frame keeps running after the call returns. For it, _frameActive
                // stays true until DueIt or CancelarTrabalho clears it; for other APIs it is
                // cleared once the call completes. The flag marks the run as a preview in job
                // timing.
                var frameRunsUntilCanceled = Api is LandeVoApi;
                _frameActive = true;

                await SendFrameCommand(Api, minX, maxX, minY, maxY);

                _frameActive = frameRunsUntilCanceled;
            }
            catch (Exception)
            {
                _frameActive = false;
                ErrorDialog.Message = "Erro ao executar Frame.";
                ErrorDialog.Open();
            }
        }

        /// <summary>
        /// Returns the axis range swapped, unless min is about 0 (absolute value under 0.0001) and
        /// max is not, in which case the order is kept. For example, (-40, -10) gives (-10, -40),
        /// (0, 30) gives (0, 30), and (10, 30) gives (30, 10).
        /// </summary>
        private static (double minAxis, double maxAxis) NormalizeAxisRange(double minAxis, double maxAxis)
        {
            var minDisplayAxis = maxAxis;
            var maxDisplayAxis = minAxis;

            if (Math.Abs(maxDisplayAxis) < 0.0001 && Math.Abs(minDisplayAxis) > 0.0001)
            {
                minDisplayAxis = minAxis;
                maxDisplayAxis = maxAxis;
            }

            return (minDisplayAxis, maxDisplayAxis);
        }

        /// <summary>
        /// Puts G-code bounds in the order the frame calls take: X minimum, second-axis minimum, X
        /// maximum, second-axis maximum. The second axis is normalized and negated first.
        /// FrameGcode and UpdateRalneLinMiniFrameBounds share this, so a live bounds update matches
        /// the frame first sent.
        /// </summary>
        private static (float minX, float minZ, float maxX, float maxZ) FrameArguments(
            double minX,
            double maxX,
            double minAxis,
            double maxAxis)
        {
            var (minDisplayAxis, maxDisplayAxis) = NormalizeAxisRange(minAxis, maxAxis);

            // Casts to float and negates the second axis, so a range of (-40, -10) ends up as
            // minimum 10 and maximum 40.
            return ((float)minX, (float)(-minDisplayAxis), (float)maxX, (float)(-maxDisplayAxis));
        }

        /// <summary>
        /// In rotary mode the frame runs along X and the rotary axis (FrameXZ), otherwise along X
        /// and Y; Globals.IsRotaryAxisEnabled is read at call time.
        /// </summary>
        private static async Task SendFrameCommand(
            CartesianApi api,
            double minX,
            double maxX,
            double minAxis,
            double maxAxis)
        {
            var (minXFrame, minZFrame, maxXFrame, maxZFrame) = FrameArguments(minX, maxX, minAxis, maxAxis);

            if (Globals.IsRotaryAxisEnabled)
            {
                await api.FrameXZ(minXFrame, minZFrame, maxXFrame, maxZFrame);
                return;
            }

            await api.FrameXY(minXFrame, minZFrame, maxXFrame, maxZFrame);
        }

        /// <summary>
        /// Pushes new bounds to a running LandeVoApi frame; only IO and access errors are
        /// swallowed.
        /// </summary>
        private void UpdateRalneLinMiniFrameBounds()
        {
            if (!IsRalneLinMiniFraming || Api is not LandeVoApi landeVoApi || SelectedSvg == null)
                return;

            try
            {
                var gcodePath = GetGCodePathForExecution();
                if (string.IsNullOrEmpty(gcodePath) || !File.Exists(gcodePath))
                    return;

                var gCodeContent = File.ReadAllText(gcodePath);
                gCodeContent = _gcodeLayerService.FilterGcodeContentByVisibleLayers(gCodeContent, ActiveGcodeLayers);
                if (!SvgModuleFacade.TryGetGcodeBounds(gCodeContent, out var minX, out var maxX, out var minAxis, out var maxAxis))
                    return;

                var (minXFrame, minZFrame, maxXFrame, maxZFrame) = FrameArguments(minX, maxX, minAxis, maxAxis);
                landeVoApi.UpdateFrameBounds(minXFrame, minZFrame, maxXFrame, maxZFrame);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The same normalization and negation as FrameArguments, then Center or CenterXZ depending
        /// on rotary mode.
        /// </summary>
        private static void SendCenterCommand(
            CartesianApi api,
            double minX,
            double maxX,
            double minAxis,
            double maxAxis)
        {
            var (minDisplayAxis, maxDisplayAxis) = NormalizeAxisRange(minAxis, maxAxis);

            if (Globals.IsRotaryAxisEnabled)
            {
                api.CenterXZ((float)minX, (float)(-minDisplayAxis), (float)maxX, (float)(-maxDisplayAxis));
                return;
            }

            api.Center((float)minX, (float)(-minDisplayAxis), (float)maxX, (float)(-maxDisplayAxis));
        }

        /// <summary>
        /// Unlike FrameGcode, the bounds come from the whole execution file, hidden layers
        /// included.
        /// </summary>
        public async Task CenterOnArtwork()
        {
            if (IsMarkInProgress) return;

            try
            {
                if (SelectedSvg == null)
                {
                    ErrorDialog.Message = "Nenhum g-code para centralizar.";
                    ErrorDialog.Open();
                    return;
                }

                if (Api == null || Connection == null)
                {
                    ErrorDialog.Message = "Nenhuma máquina conectada.";
                    ErrorDialog.Open();
                    return;
                }

                var gcodePath = GetGCodePathForExecution();
                if (string.IsNullOrEmpty(gcodePath) || !File.Exists(gcodePath))
                {
                    ErrorDialog.Message = "Arquivo Trabalho não encontrado.";
                    ErrorDialog.Open();
                    return;
                }

                var gCodeContent = await File.ReadAllTextAsync(gcodePath);
                if (!SvgModuleFacade.TryGetGcodeBounds(gCodeContent, out var minX, out var maxX, out var minY, out var maxY))
                {
                    ErrorDialog.Message = "Não foi possível calcular o centro da arte.";
                    ErrorDialog.Open();
                    return;
                }

                SendCenterCommand(Api, minX, maxX, minY, maxY);
            }
            catch (Exception)
            {
                ErrorDialog.Message = "Erro ao centralizar na arte.";
                ErrorDialog.Open();
            }
        }

        /// <summary>
        /// Returns false on cancel or when applying fails. "Sim" applies the edits and clears the change flag; "Nao"
        /// sends the G-code as it is.
        /// </summary>
        private async Task<bool> ConfirmLayerParametersBeforeSendAsync()
        {
            if (!HasLayerParameterChanges)
                return true;

            var response = await LayerParametersOutdatedDialog.OpenAsync();
            switch (response)
            {
                case PopupDialogResult.Sim:
                    if (!await ApplyAllLayerParametersAsync())
                        return false;
                    HasLayerParameterChanges = false;
                    return true;
                case PopupDialogResult.Nao:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sends the open job. After layer edits are confirmed, it cancels any running frame,
        /// re-estimates the time and strips hidden layers, then either streams the file or uploads
        /// it and starts it. IsMarkInProgress blocks reentry and is cleared in finally on every
        /// path.
        /// </summary>
        public async Task DueIt()
        {
            if (IsMarkInProgress)
                return;

            IsMarkInProgress = true;

            try
            {
                if (!await ConfirmLayerParametersBeforeSendAsync())
                    return;

                // Read once after the dialog, so the checks and calls below use these same
                // instances.
                var selectedFacade = SelectedSvg;
                var api = Api;
                var connection = Connection;

                if (selectedFacade == null)
                {
                    ErrorDialog.Message = "Nenhum g-code para enviar.";
                    ErrorDialog.Open();
                    return;
                }

                if (api == null || connection == null)
                {
                    ErrorDialog.Message = "Nenhuma máquina conectada.";
                    ErrorDialog.Open();
                    return;
                }

                // A frame that is still running is cancelled first, with up to 3 s allowed for the
                // machine to reach Idle. On timeout the send goes ahead anyway.
                if (_frameActive || IsRalneLinMiniFraming)
                {
                    _frameActive = false;
                    api.CancelJob();
                    await WaitForIdleAsync(TimeSpan.FromSeconds(3));
                }

                var gcodePath = GetGCodePathForExecution();
                if (string.IsNullOrEmpty(gcodePath) || !File.Exists(gcodePath))
                {
                    ErrorDialog.Message = "Arquivo Trabalho não encontrado.";
                    ErrorDialog.Open();
                    return;
                }

                // A potência/velocidade de cada camada é editada no código G, então recalcular o tempo do arquivo atual
                // mantém o cronômetro em sincronia com o que a máquina executará.
                RefreshEstimatedDuration(gcodePath);

                gcodePath = WriteVisibleLayersGcodeIfNeeded(gcodePath);

                var hasSdCard = HasSdCard;
                var isUsbConnection = connection is UsbConnection;
                // Streaming is preferred by user setting, or when the controller reports
                // SupportsUsbFileUpload as false; null does not count. CartesianJobDelivery
                // decides from the SD card, the USB link and this preference.
                var preferUsbStreaming = UserSettings.CartesianSettings.ExecutarViaStreamingUsb
                    || Controller?.Context.Settings.SupportsUsbFileUpload == false;
                var deliveryMethod = CartesianJobDelivery.Decide(hasSdCard, isUsbConnection, preferUsbStreaming);
                _jobStreaming = deliveryMethod == JobDelivery.Streaming;
                var sendMessage = _jobStreaming
                    ? "Enviando e executando na máquina..."
                    : "Enviando arquivo para a máquina...";
                // Progress posts its reports to the synchronization context captured here, each
                // with the message chosen above.
                var progress = new Progress<int>(value => _progressService?.UpdateProgress(value, sendMessage));

                if (deliveryMethod == JobDelivery.Streaming)
                {
                    // Streaming runs the job while sending, so timing starts before the stream and
                    // completes only when the stream returns true.
                    JobTiming.StartStreamingJob();
                    if (!await api.StreamGcode(gcodePath, progress))
                    {
                        JobTiming.Cancel();
                        ErrorDialog.Message = "A transmissão do trabalho foi interrompida. Verifique a conexão com a máquina e tente de novo.";
                        ErrorDialog.Open();
                        return;
                    }
                    JobTiming.Complete();
                    return;
                }

                // SD file name, for example "logo.gcode" becomes "logo.g".
                var fileName = Path.GetFileNameWithoutExtension(LoadedGcodeName ?? selectedFacade.Name) + ".g";

                if (!await api.SD_SendGcode(
                        fileName,
                        gcodePath,
                        progress,
                        selectedFacade.TempTransformedSvgPath))
                {
                    JobTiming.Cancel();
                    // The API's last send error is shown when it has one.
                    ErrorDialog.Message = api.LastSendError ?? "Erro ao enviar arquivo para a máquina.";
                    ErrorDialog.Open();
                    return;
                }

                // Begin tracking only once the machine starts the file — timing the upload above
                // would add the transfer time to the job.
                JobTiming.ArmMachineTrackedJob();

                await api.SD_ExecuteGcode(fileName);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only cancels timing; other errors also show the generic dialog.
                JobTiming.Cancel();
            }
            catch (Exception)
            {
                JobTiming.Cancel();
                ErrorDialog.Message = "Erro ao executar DueIt.";
                ErrorDialog.Open();
            }
            finally
            {
                IsMarkInProgress = false;
            }
        }

        /// <summary>
        /// Waits for the first Idle state or the timeout. WhenAnyValue emits the current state at
        /// once, so a machine that is already idle returns immediately. A timeout is swallowed, and
        /// without a controller the method returns at once.
        /// </summary>
        private async Task WaitForIdleAsync(TimeSpan timeout)
        {
            var controller = Controller;
            if (controller == null)
                return;

            try
            {
                await controller.Context.States
                    .WhenAnyValue(s => s.CurrentState)
                    .Where(state => state == MachineState.Idle)
                    .Take(1)
                    .Timeout(timeout)
                    .ToTask();
            }
            catch (TimeoutException) { }
        }
    }
}
