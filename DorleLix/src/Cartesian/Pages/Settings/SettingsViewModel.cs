/*
 * Backs the Cartesian settings page by wrapping fields of the shared Globals.UserSettings object
 * (app, Cartesian and Cartesian G-code parts) in bindable properties. Each setter writes straight
 * into that object through the Set helpers, which raise the change notification. Most edits stay
 * in memory. The settings are saved when the selected section changes, when the window state
 * changes, when a startup screen is picked, and after a section's defaults are restored. Each
 * section carries a restore command: it asks for confirmation in a popup, reapplies factory values
 * through the same property setters so bindings and status texts refresh, then saves once. The
 * constructor fills the option lists, builds the sections and wires the subscriptions that derive
 * status texts and keep the work area rectangle in sync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CameraDLL;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Components.Tutorial;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using DorleLix.Modules.Shared.Components.LayerColorSettings;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using System;
using DorleLix.Modules.Shared.Components.StartupChoiceSettings;
using DorleLix.Modules.Shared.Components.SettingsNavigation;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Utils.SettingsManager;
using DorleLix.Modules.Shared.ViewModels;
using GalvoGarritixDLL;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Collections.Generic;
using Avalonia.Controls.ApplicationLifetimes;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DorleLix.Modules.Cartesian.Pages.Settings
{
    public class SettingsViewModel : ViewModelBase
    {
        #region Campos Observáveis Para Varificação De Mudança Dos Settings

        /// <summary>
        /// Every wrapper property reads through this object at call time, so the page always shows
        /// and edits the same instance the rest of the program holds in Globals.UserSettings.
        /// </summary>
        [Reactive] public DorleLix.Modules.Shared.Utils.SettingsManager.Settings Settings { get; set; }
        /// <summary>
        /// Shortcut to the Cartesian G-code block; evaluated on each access, so it follows whatever
        /// Settings currently points to.
        /// </summary>
        private GCodeSettings GCode => Settings.GCodeSettingsCartesian;

        /// <summary>
        /// Display order is fixed in the constructor and differs from the order the section
        /// properties are declared in.
        /// </summary>
        public ObservableCollection<SettingsSection> Sections { get; }

        /// <summary>
        /// A constructor subscription marks the matching section as selected and saves the settings
        /// on every change after the first emission.
        /// </summary>
        [Reactive] public SettingsSection? SelectedSection { get; set; }

        #endregion
        #region Campos Observáveis Para Indicar Se Um Campo Está Ativado Ou Não

        /// <summary>
        /// Status texts shown beside toggles. They are never set directly by the view; constructor
        /// subscriptions recompute them from the matching bool property, mostly as "Ativado" or
        /// "Desativado".
        /// </summary>
        [Reactive] public string? AccelerationStatus { get; set; }
        [Reactive] public string? LimitCuttingSpeedStatus { get; set; }
        [Reactive] public string? LimitOutlineSpeedStatus { get; set; }
        [Reactive] public string? LimitLineAdjustmentsStatus { get; set; }
        [Reactive] public string? UseOverscanningStatus { get; set; }
        [Reactive] public string? CrossHatchDefaultStatus { get; set; }
        [Reactive] public string? GenerationOrderStatus { get; set; }

        [Reactive] public string? GenerateOnlySelectedObjectsStatus { get; set; }
        [Reactive] public string? BaseNetworkAddressManualStatus { get; set; }
        [Reactive] public string? ShowCurrentPositionStatus { get; set; }
        [Reactive] public string? ObjectHighlightStatus { get; set; }
        [Reactive] public string? ShowAllObjectsOutlineStatus { get; set; }
        [Reactive] public string? ShowAllObjectsFillStatus { get; set; }

        #endregion
        #region Funções De Atualização Dos Campos - Indicando O Estado  

        /// <summary>
        /// Writes through the given delegate and then raises PropertyChanged unconditionally, even
        /// when the value did not change. Called from a property setter, CallerMemberName supplies
        /// that property's name; for example, inside IsUsbStreamingEnabled it raises
        /// "IsUsbStreamingEnabled".
        /// </summary>
        private void Set<T>(Action<T> setter, T value, [CallerMemberName] string? propertyName = null)
        {
            setter(value);
            this.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// For nullable numeric inputs: a cleared box arrives as null and is ignored, so the stored
        /// value stays and no notification is raised. propertyName is passed on explicitly because
        /// otherwise Set would record "SetIfHasValue" as the caller.
        /// </summary>
        private void SetIfHasValue<T>(Action<T> setter, T? value, [CallerMemberName] string? propertyName = null) where T : struct
        {
            if (value == null) return;

            Set(setter, value.Value, propertyName);
        }

        /// <summary>
        /// Reference-type counterpart of SetIfHasValue: null is dropped, but an empty string is
        /// still stored.
        /// </summary>
        private void SetIfNotNull<T>(Action<T> setter, T? value, [CallerMemberName] string? propertyName = null) where T : class
        {
            if (value == null) return;

            Set(setter, value, propertyName);
        }
        #endregion

        #region Geral

        /// <summary>
        /// Most properties below do not hold state themselves. The getter reads the settings field
        /// and the setter writes it back through Set, which keeps the UI notified.
        /// </summary>
        public bool IsBaseNetworkAddressManual
        {
            get => Settings.AppSettings.EnderecoBaseRedeManual;
            set => Set(v => Settings.AppSettings.EnderecoBaseRedeManual = v, value);
        }

        public string? BaseNetworkAddressText
        {
            get => Settings.AppSettings.EnderecoBaseRede;
            // Null leaves the stored address untouched; any non-null text, empty included,
            // replaces it.
            set => SetIfNotNull(v => Settings.AppSettings.EnderecoBaseRede = v, value);
        }

        public float? TriggerPower
        {
            get => Settings.AppSettings.PotenciaDisparo;
            set => SetIfHasValue(v => Settings.AppSettings.PotenciaDisparo = v, value);
        }

        public bool ReestablishConnectionOnStartup
        {
            get => Settings.AppSettings.ReestabelecerConexaoGalvoAoAbrirPrograma;
            set => Set(v => Settings.AppSettings.ReestabelecerConexaoGalvoAoAbrirPrograma = v, value);
        }

        public bool AutoScanForMachinesOnStartup
        {
            get => Settings.AppSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma;
            set => Set(v => Settings.AppSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma = v, value);
        }

        public bool IsUsbStreamingEnabled
        {
            get => Settings.CartesianSettings.ExecutarViaStreamingUsb;
            set => Set(v => Settings.CartesianSettings.ExecutarViaStreamingUsb = v, value);
        }

        public int? RotaryAxisSpeedMmPerMinute
        {
            get => Settings.CartesianSettings.VelocidadeEixoRotativoMmMin;
            // The value passes through RotaryAxisSpeed.Sanitize before it is stored. The
            // notification then makes bindings re-read the getter, so the field shows the stored
            // result rather than the raw input.
            set => SetIfHasValue(v => Settings.CartesianSettings.VelocidadeEixoRotativoMmMin = RotaryAxisSpeed.Sanitize(v), value);
        }
        #endregion

        #region G-Code
        /// <summary>
        /// G-code properties live in Settings.GCodeSettingsCartesian via the GCode shortcut.
        /// </summary>
        public int? MaxCuttingSpeed
        {
            get => GCode.VelocidadeMaximaCorte;
            set => SetIfHasValue(v => GCode.VelocidadeMaximaCorte = v, value);
        }

        public int? MaxOutlineSpeed
        {
            get => GCode.VelocidadeMaximaContorno;
            set => SetIfHasValue(v => GCode.VelocidadeMaximaContorno = v, value);
        }

        public float? LineAdjustment
        {
            get => GCode.AjusteLinha;
            set => SetIfHasValue(v => GCode.AjusteLinha = v, value);
        }

        public float? OverscanningValue
        {
            get => GCode.Overscanning;
            set => SetIfHasValue(v => GCode.Overscanning = v, value);
        }

        public float? FillingHorizontalResolution
        {
            get => GCode.ResolucaoHorizontalPreenchimentoMm;
            set => SetIfHasValue(v => GCode.ResolucaoHorizontalPreenchimentoMm = v, value);
        }

        public int? DefaultVelocity
        {
            get => GCode.DefaultVelocity;
            set => SetIfHasValue(v => GCode.DefaultVelocity = v, value);
        }

        public int? DefaultPasses
        {
            get => GCode.DefaultPasses;
            set => SetIfHasValue(v => GCode.DefaultPasses = v, value);
        }

        public int? DefaultThreshold
        {
            get => GCode.ThresholdPadrao;
            set => SetIfHasValue(v => GCode.ThresholdPadrao = v, value);
        }

        public float? DefaultPower
        {
            get => GCode.DefaultPotency;
            set => SetIfHasValue(v => GCode.DefaultPotency = v, value);
        }

        /// <summary>
        /// These toggles feed the status subscriptions in the constructor. Those subscriptions see
        /// changes only because Set raises PropertyChanged; the properties themselves are not
        /// [Reactive].
        /// </summary>
        public bool IsDynamicAccelerationEnabled
        {
            get => GCode.AceleracaoDinamica;
            set => Set(v => GCode.AceleracaoDinamica = v, value);
        }

        public bool IsLimitCuttingSpeed
        {
            get => GCode.LimitarVelocidadeCorte;
            set => Set(v => GCode.LimitarVelocidadeCorte = v, value);
        }

        public bool IsLimitOutlineSpeed
        {
            get => GCode.LimitarVelocidadeContorno;
            set => Set(v => GCode.LimitarVelocidadeContorno = v, value);
        }

        public bool IsLimitLineAdjustment
        {
            get => GCode.LimitarAjusteLinha;
            set => Set(v => GCode.LimitarAjusteLinha = v, value);
        }

        public bool IsOverscanningEnabled
        {
            get => GCode.UtilizarOverscanning;
            set => Set(v => GCode.UtilizarOverscanning = v, value);
        }

        public bool IsGenerationOrderByOperationType
        {
            get => GCode.OrdenarGeracaoPorTipoOperacao;
            set => Set(v => GCode.OrdenarGeracaoPorTipoOperacao = v, value);
        }

        public bool IsGenerateOnlySelectedObjects
        {
            get => GCode.GerarSomenteObjetosSelecionados;
            set => Set(v => GCode.GerarSomenteObjetosSelecionados = v, value);
        }

        /// <summary>
        /// Current-position cross settings are stored in CartesianSettings, while the object
        /// highlight options below are in AppSettings.
        /// </summary>
        public bool IsShowCurrentPositionEnabled
        {
            get => Settings.CartesianSettings.MostrarPosicaoAtual;
            set => Set(v => Settings.CartesianSettings.MostrarPosicaoAtual = v, value);
        }

        public float? PositionCrossSize
        {
            get => Settings.CartesianSettings.TamanhoCruzPosicaoMm;
            set => SetIfHasValue(v => Settings.CartesianSettings.TamanhoCruzPosicaoMm = v, value);
        }

        public float? PositionCrossThickness
        {
            get => Settings.CartesianSettings.EspessuraCruzPosicaoMm;
            set => SetIfHasValue(v => Settings.CartesianSettings.EspessuraCruzPosicaoMm = v, value);
        }

        public Color PositionCrossColor
        {
            // Stored as text. If the stored string does not parse, DodgerBlue is shown, but
            // nothing is written back until the user picks a color. The setter stores
            // Color.ToString(), which TryParse reads back.
            get => Color.TryParse(Settings.CartesianSettings.CorCruzPosicao, out var c) ? c : Colors.DodgerBlue;
            set => Set(v => Settings.CartesianSettings.CorCruzPosicao = v.ToString(), value);
        }

        public bool IsObjectHighlightEnabled
        {
            get => Settings.AppSettings.MostrarDestaqueDoObjeto;
            set => Set(v => Settings.AppSettings.MostrarDestaqueDoObjeto = v, value);
        }

        public bool IsShowAllObjectsOutlineEnabled
        {
            get => Settings.AppSettings.MostrarContornoTodosObjetos;
            set => Set(v => Settings.AppSettings.MostrarContornoTodosObjetos = v, value);
        }

        public bool IsShowAllObjectsFillEnabled
        {
            get => Settings.AppSettings.MostrarPreenchimentoTodosObjetos;
            set => Set(v => Settings.AppSettings.MostrarPreenchimentoTodosObjetos = v, value);
        }

        /// <summary>
        /// Created in the constructor over the same Settings instance; ApplyViewDefaults resets it.
        /// </summary>
        public LayerColorSettingsViewModel LayerColorSettings { get; }

        #endregion

        #region Área De Trabalho

        /// <summary>
        /// Exposes the shared work area singleton so the view can bind to it; width and height
        /// changes here are pushed into it by constructor subscriptions.
        /// </summary>
        public CartesianWorkArea WorkArea => CartesianWorkArea.Instance;

        /// <summary>
        /// Turning this on makes the constructor subscription copy the connected machine's
        /// measurements in, if available.
        /// </summary>
        public bool UseMachineWorkArea
        {
            get => Settings.CartesianSettings.UseMachineWorkArea;
            set => Set(v => Settings.CartesianSettings.UseMachineWorkArea = v, value);
        }

        /// <summary>
        /// Width and height are only reapplied to the work area rectangle while UseMachineWorkArea
        /// is false.
        /// </summary>
        public float? WorkAreaWidth
        {
            get => Settings.CartesianSettings.AreaWidth;
            set => SetIfHasValue(v => Settings.CartesianSettings.AreaWidth = v, value);
        }

        /// <summary>
        /// Two nudge distances in millimetres, a normal and a long step, stored in AppSettings
        /// rather than CartesianSettings.
        /// </summary>
        public double? ArrowNudgeStepMm
        {
            get => Settings.AppSettings.PassoSetasMm;
            set => SetIfHasValue(v => Settings.AppSettings.PassoSetasMm = v, value);
        }

        public double? ArrowNudgeLongStepMm
        {
            get => Settings.AppSettings.PassoLongoSetasMm;
            set => SetIfHasValue(v => Settings.AppSettings.PassoLongoSetasMm = v, value);
        }

        public float? WorkAreaHeight
        {
            get => Settings.CartesianSettings.AreaHeight;
            set => SetIfHasValue(v => Settings.CartesianSettings.AreaHeight = v, value);
        }

        /// <summary>
        /// "Da máquina conectada" or "Personalizado", set by the UseMachineWorkArea subscription.
        /// </summary>
        [Reactive] public string? WorkAreaModeStatus { get; set; }

        #endregion

        #region Padrões de Preenchimento

        /// <summary>
        /// Option lists are filled once in the constructor from every value of the enum.
        /// </summary>
        [Reactive] public List<RasterResolution>? FillingResolutionList { get; set; }

        /// <summary>
        /// Choosing a preset also writes the line spacing GCodeCommon suggests for it. When
        /// GetPresetLineSpacingMm returns null, the current spacing is kept. Both properties are
        /// notified because the spacing may have changed with the preset.
        /// </summary>
        public RasterResolution SelectedFillingResolution
        {
            get => GCode.DefaultFillingResolution;
            set
            {
                GCode.DefaultFillingResolution = value;

                var suggested = GCodeCommon.GetPresetLineSpacingMm(value);
                if (suggested != null)
                    GCode.DefaultFillingLineSpacingMm = suggested;

                this.RaisePropertyChanged(nameof(SelectedFillingResolution));
                this.RaisePropertyChanged(nameof(DefaultFillingLineSpacingMm));
            }
        }

        /// <summary>
        /// Null input is ignored. The value is clamped to at least 0.01 mm, so 0 or -2 is stored as
        /// 0.01. A value within 0.0001 of the stored spacing returns early, which keeps an echo of
        /// the preset's own spacing from switching the preset away. Any real change marks the
        /// resolution Customizado, so a hand-typed spacing is never labelled as a preset. When no
        /// spacing is stored yet, the comparison is skipped and the value is always written.
        /// </summary>
        public float? DefaultFillingLineSpacingMm
        {
            get => GCode.DefaultFillingLineSpacingMm;
            set
            {
                if (value is not { } v)
                    return;

                var clamped = Math.Max(v, 0.01f);
                if (GCode.DefaultFillingLineSpacingMm is { } previous && Math.Abs(previous - clamped) < 0.0001f)
                    return;

                GCode.DefaultFillingLineSpacingMm = clamped;
                GCode.DefaultFillingResolution = RasterResolution.Customizado;

                this.RaisePropertyChanged(nameof(DefaultFillingLineSpacingMm));
                this.RaisePropertyChanged(nameof(SelectedFillingResolution));
            }
        }

        [Reactive] public List<RasterMode>? FillingTypeList { get; set; }

        public RasterMode SelectedFillingType
        {
            get => GCode.DefaultFillingType;
            set => Set(v => GCode.DefaultFillingType = v, value);
        }

        public float? DefaultFillingAngleDeg
        {
            get => GCode.DefaultFillingAngleDeg;
            set => SetIfHasValue(v => GCode.DefaultFillingAngleDeg = v, value);
        }

        public bool IsCrossHatchEnabledByDefault
        {
            get => GCode.DefaultCrossHatchEnabled;
            set => Set(v => GCode.DefaultCrossHatchEnabled = v, value);
        }

        public float? DefaultFillingAngle2Deg
        {
            get => GCode.DefaultFillingAngle2Deg;
            set => SetIfHasValue(v => GCode.DefaultFillingAngle2Deg = v, value);
        }

        /// <summary>
        /// Singleton exposed so the view can bind to machine capability flags.
        /// </summary>
        public MachineFeatures MachineFeatures => MachineFeatures.Instance;
        #endregion

        #region Interface / Windows

        [Reactive] public List<GcodeMode>? GcodeModeList { get; set; }

        public GcodeMode SelectedGcodeMode
        {
            get => GCode.DefaultMode;
            set => Set(v => GCode.DefaultMode = v, value);
        }

        [Reactive]
        public List<WindowState>? WindowStateList { get; set; }

        /// <summary>
        /// Besides storing the state, this resizes the running main window right away on desktop
        /// lifetimes and saves the settings on every set, including when ApplyGeneralDefaults uses
        /// it.
        /// </summary>
        public WindowState AppWindowState
        {
            get => Settings.AppSettings.EstadoDaJanela;
            set
            {
                Set(v => Settings.AppSettings.EstadoDaJanela = v, value);

                // Aplica imediatamente na janela atual e salva nos settings.
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.MainWindow != null)
                {
                    desktop.MainWindow.WindowState = value;
                }

                SettingsManager.Instance.Save(Globals.UserSettings);
            }
        }

        #endregion

        #region Startup

        /// <summary>
        /// A plain property with two fixed entries, filled in the constructor.
        /// </summary>
        public List<string>? AppThemeList { get; set; }

        /// <summary>
        /// Only the stored preference changes here; no theme is applied by this class.
        /// </summary>
        public string? PreferredTheme
        {
            get => Settings.AppSettings.PreferredTheme;
            set => Set(v => Settings.AppSettings.PreferredTheme = v, value);
        }

        public StartupChoiceSettingsViewModel StartupChoiceSettings { get; }
        public UpdatesViewModel Updates { get; }
        public TutorialViewModel Tutorial { get; }

        /// <summary>
        /// Callback handed to StartupChoiceSettingsViewModel. A default Line means "keep the stored
        /// line"; otherwise its ToString() becomes the line. If both choice and line already match
        /// the stored ones, nothing is saved and no restart is offered.
        /// </summary>
        private void ApplyStartupSelection(StartupChoiceOption option)
        {
            var line = option.Line == default ? Settings.AppSettings.StartupLine : option.Line.ToString();
            if (Settings.AppSettings.StartupChoice == option.StartupChoice
                && Settings.AppSettings.StartupLine == line)
            {
                return;
            }

            // Só persiste — não passa pelo setter de StartupChoice.
            Settings.AppSettings.StartupChoice = option.StartupChoice;
            Settings.AppSettings.StartupLine = line;
            SettingsManager.Instance.Save(Globals.UserSettings);

            // The field was written directly, so the notification for StartupChoice has to be
            // raised here.
            this.RaisePropertyChanged(nameof(StartupChoice));
            // Fire-and-forget: the callback returns while the restart dialog is still open.
            _ = OfferRestartAsync();
        }

        /// <summary>
        /// Only an actual change offers a restart; setting the same choice again just notifies.
        /// Unlike ApplyStartupSelection, this setter does not save by itself.
        /// </summary>
        public string? StartupChoice
        {
            get => Settings.AppSettings.StartupChoice;
            set
            {
                var previous = Settings.AppSettings.StartupChoice;
                Set(v => Settings.AppSettings.StartupChoice = v, value);

                if (previous != value)
                    _ = OfferRestartAsync();
            }
        }

        // Avisa que a tela inicial só passa a valer no próximo abrir do programa, e
        // oferece reiniciar agora.
        public PopupDialogViewModel RestartConfirmationDialog { get; }

        /// <summary>
        /// Reuses one dialog instance and rewrites its message before each opening. Only a "Sim"
        /// answer requests the restart; any other result leaves the program running.
        /// </summary>
        private async Task OfferRestartAsync()
        {
            RestartConfirmationDialog.Message = "A nova tela inicial só passa a valer a partir da próxima vez que o programa abrir. Deseja reiniciar o programa agora?";

            var result = await RestartConfirmationDialog.OpenAsync();
            if (result == PopupDialogResult.Sim)
            {
                AppRestarter.RequestRestart();
            }
        }

        #endregion

        #region Restaurar Padrões (Por Seção)

        /// <summary>
        /// One confirmation dialog shared by all sections; RestoreSectionDefaultsAsync sets its
        /// message per section before opening it.
        /// </summary>
        public PopupDialogViewModel RestoreDefaultsConfirmationDialog { get; }

        public SettingsSection GeneralSection { get; }
        public SettingsSection MachineConnectionSection { get; }
        public SettingsSection WorkAreaSection { get; }
        public SettingsSection ViewSection { get; }
        public SettingsSection LayerDefaultsSection { get; }
        public SettingsSection GCodeGenerationSection { get; }

        /// <summary>
        /// The title is used both as the section label and in the confirmation message, and is
        /// captured by the restore command together with the section's apply action.
        /// </summary>
        private SettingsSection BuildSection(string title, IconPacks.Avalonia.Lucide.PackIconLucideKind icon, Action applyDefaults)
        {
            return new SettingsSection
            {
                Title = title,
                Icon = icon,
                RestoreDefaultsCommand = ReactiveCommand.CreateFromTask(() => RestoreSectionDefaultsAsync(title, applyDefaults))
            };
        }

        /// <summary>
        /// Any answer other than "Sim" cancels without touching the settings. The apply action runs
        /// through the property setters, so notifications and subscriptions fire as for user edits.
        /// A single save follows at the end.
        /// </summary>
        private async Task RestoreSectionDefaultsAsync(string sectionTitle, Action apply)
        {
            RestoreDefaultsConfirmationDialog.Message =
                $"Isso vai restaurar as configurações de \"{sectionTitle}\" para os valores padrão de fábrica, perdendo qualquer personalização feita nesta seção. Deseja continuar?";

            var result = await RestoreDefaultsConfirmationDialog.OpenAsync();
            if (result != PopupDialogResult.Sim)
                return;

            apply();
            SettingsManager.Instance.Save(Globals.UserSettings);
        }

        /// <summary>
        /// Factory values come from a freshly constructed AppSettings. Going through the setters
        /// means the window state is applied and saved, and a changed startup choice offers a
        /// restart.
        /// </summary>
        private void ApplyGeneralDefaults()
        {
            var defaults = new AppSettings();

            AppWindowState = defaults.EstadoDaJanela;
            PreferredTheme = defaults.PreferredTheme;
            StartupChoice = defaults.StartupChoice;
            // The startup line has no wrapper property, so after writing it the startup component
            // is told to re-read the stored selection.
            Settings.AppSettings.StartupLine = defaults.StartupLine;
            StartupChoiceSettings.RefreshSelection();

            // Goes through Updates when present so its own UI follows; otherwise the field is
            // written directly.
            if (Updates != null)
                Updates.AutoCheckEnabled = defaults.VerificarAtualizacoesAutomaticamente;
            else
                Settings.AppSettings.VerificarAtualizacoesAutomaticamente = defaults.VerificarAtualizacoesAutomaticamente;
        }

        private void ApplyMachineConnectionDefaults()
        {
            var appDefaults = new AppSettings();

            // Values are taken from fresh AppSettings and CartesianSettings instances and assigned
            // through the wrappers, so the rotary speed default also passes through Sanitize.
            TriggerPower = appDefaults.PotenciaDisparo;
            IsBaseNetworkAddressManual = appDefaults.EnderecoBaseRedeManual;
            BaseNetworkAddressText = appDefaults.EnderecoBaseRede;
            ReestablishConnectionOnStartup = appDefaults.ReestabelecerConexaoGalvoAoAbrirPrograma;
            AutoScanForMachinesOnStartup = appDefaults.BuscarMaquinasAutomaticamenteAoAbrirPrograma;

            var cartesianDefaults = new CartesianSettings();
            IsUsbStreamingEnabled = cartesianDefaults.ExecutarViaStreamingUsb;
            RotaryAxisSpeedMmPerMinute = cartesianDefaults.VelocidadeEixoRotativoMmMin;
        }

        private void ApplyWorkAreaDefaults()
        {
            var cartesianDefaults = new CartesianSettings();
            // Width and height are set before the mode flag, so their subscription refreshes the
            // rectangle only if the previous mode was custom.
            WorkAreaWidth = cartesianDefaults.AreaWidth;
            WorkAreaHeight = cartesianDefaults.AreaHeight;
            UseMachineWorkArea = cartesianDefaults.UseMachineWorkArea;

            var appDefaults = new AppSettings();
            ArrowNudgeStepMm = appDefaults.PassoSetasMm;
            ArrowNudgeLongStepMm = appDefaults.PassoLongoSetasMm;

            // Called last, after every field already holds its default, so the work area reflects
            // the restored settings.
            CartesianWorkArea.Instance.RefreshFromSettings();
        }

        private void ApplyViewDefaults()
        {
            var appDefaults = new AppSettings();
            IsObjectHighlightEnabled = appDefaults.MostrarDestaqueDoObjeto;
            IsShowAllObjectsOutlineEnabled = appDefaults.MostrarContornoTodosObjetos;
            IsShowAllObjectsFillEnabled = appDefaults.MostrarPreenchimentoTodosObjetos;

            var cartesianDefaults = new CartesianSettings();
            IsShowCurrentPositionEnabled = cartesianDefaults.MostrarPosicaoAtual;
            PositionCrossSize = cartesianDefaults.TamanhoCruzPosicaoMm;
            PositionCrossThickness = cartesianDefaults.EspessuraCruzPosicaoMm;
            // Color.Parse is used here rather than TryParse, so the factory color string has to be
            // a valid color.
            PositionCrossColor = Color.Parse(cartesianDefaults.CorCruzPosicao);

            // Layer colors belong to the View section and are reset with it.
            LayerColorSettings.ResetAll();
        }

        // Padrões de Preenchimento faz parte de Configurações Padrão de Camada
        // (LayerDefaults) junto com potência/velocidade/passes/tipo/resolução.
        private void ApplyLayerDefaults()
        {
            var gcodeDefaults = new GCodeSettings();

            SelectedGcodeMode = gcodeDefaults.DefaultMode;
            DefaultPower = gcodeDefaults.DefaultPotency;
            DefaultVelocity = gcodeDefaults.DefaultVelocity;
            DefaultPasses = gcodeDefaults.DefaultPasses;

            SelectedFillingType = gcodeDefaults.DefaultFillingType;
            DefaultThreshold = gcodeDefaults.ThresholdPadrao;

            // Assigned through the resolution setter, so the default line spacing comes from the
            // preset suggestion rather than being set separately.
            SelectedFillingResolution = gcodeDefaults.DefaultFillingResolution;
            DefaultFillingAngleDeg = gcodeDefaults.DefaultFillingAngleDeg;
            IsCrossHatchEnabledByDefault = gcodeDefaults.DefaultCrossHatchEnabled;
            DefaultFillingAngle2Deg = gcodeDefaults.DefaultFillingAngle2Deg;
        }

        private void ApplyGCodeGenerationDefaults()
        {
            var defaults = new GCodeSettings();

            // Each limit flag is restored next to its value; the corresponding status texts update
            // through their subscriptions.
            IsGenerationOrderByOperationType = defaults.OrdenarGeracaoPorTipoOperacao;
            IsGenerateOnlySelectedObjects = defaults.GerarSomenteObjetosSelecionados;

            IsLimitCuttingSpeed = defaults.LimitarVelocidadeCorte;
            MaxCuttingSpeed = defaults.VelocidadeMaximaCorte;

            IsLimitOutlineSpeed = defaults.LimitarVelocidadeContorno;
            MaxOutlineSpeed = defaults.VelocidadeMaximaContorno;

            IsLimitLineAdjustment = defaults.LimitarAjusteLinha;
            LineAdjustment = defaults.AjusteLinha;

            IsOverscanningEnabled = defaults.UtilizarOverscanning;
            OverscanningValue = defaults.Overscanning;

            FillingHorizontalResolution = defaults.ResolucaoHorizontalPreenchimentoMm;
            IsDynamicAccelerationEnabled = defaults.AceleracaoDinamica;
        }
        #endregion

        #region Construtor

        /// <summary>
        /// The account is only forwarded to the startup choice component; updates and tutorial are
        /// kept as given.
        /// </summary>
        public SettingsViewModel(UpdatesViewModel updates, TutorialViewModel tutorial, Modules.Shared.Components.Account.AccountViewModel account)
        {
            // All option lists are built before Settings is assigned; they depend only on the enum
            // types.
            GcodeModeList = Enum.GetValues<GcodeMode>().ToList();
            FillingTypeList = Enum.GetValues<RasterMode>().ToList();
            FillingResolutionList = Enum.GetValues<RasterResolution>().ToList();
            WindowStateList = Enum.GetValues<WindowState>().ToList();
            AppThemeList = new() { "Light", "Dark" };
            // Both dialogs offer just Sim and Não, which the awaiting code compares against
            // PopupDialogResult.Sim.
            RestartConfirmationDialog = new PopupDialogViewModel { Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao };
            RestoreDefaultsConfirmationDialog = new PopupDialogViewModel { Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao };

            GeneralSection = BuildSection("Geral", IconPacks.Avalonia.Lucide.PackIconLucideKind.Settings, ApplyGeneralDefaults);
            MachineConnectionSection = BuildSection("Máquina / Conexão", IconPacks.Avalonia.Lucide.PackIconLucideKind.Cable, ApplyMachineConnectionDefaults);
            WorkAreaSection = BuildSection("Área de Trabalho", IconPacks.Avalonia.Lucide.PackIconLucideKind.SquareDashed, ApplyWorkAreaDefaults);
            ViewSection = BuildSection("Visualização", IconPacks.Avalonia.Lucide.PackIconLucideKind.Eye, ApplyViewDefaults);
            LayerDefaultsSection = BuildSection("Configurações Padrão de Camada", IconPacks.Avalonia.Lucide.PackIconLucideKind.Layers, ApplyLayerDefaults);
            GCodeGenerationSection = BuildSection("Geração de G-Code", IconPacks.Avalonia.Lucide.PackIconLucideKind.FileCode, ApplyGCodeGenerationDefaults);

            // This order is the navigation order on the page.
            Sections = new ObservableCollection<SettingsSection>
            {
                GeneralSection,
                WorkAreaSection,
                MachineConnectionSection,
                LayerDefaultsSection,
                GCodeGenerationSection,
                ViewSection,
            };

            var firstSelection = true;
            // A primeira emissão vem da inicialização da propriedade; só as trocas
            // de seção seguintes salvam os settings.
            this.WhenAnyValue(vm => vm.SelectedSection)
                .Subscribe(selected =>
                {
                    // Marks exactly the section that is the same instance as the selection; a null
                    // selection clears all of them.
                    foreach (var section in Sections)
                        section.IsSelected = ReferenceEquals(section, selected);

                    if (!firstSelection)
                        SettingsManager.Instance.Save(Globals.UserSettings);

                    firstSelection = false;
                });

            // Has to happen before the status subscriptions below: WhenAnyValue emits the current
            // value on subscribe, and those getters dereference Settings.
            Settings = Globals.UserSettings;

            // Shares the Settings object, so layer color edits land in the same saved settings.
            LayerColorSettings = new LayerColorSettingsViewModel(Settings);

            // The component reads the stored choice itself; the account decides which lines it offers.
            StartupChoiceSettings = new StartupChoiceSettingsViewModel(ApplyStartupSelection, account);

            // The same updates and tutorial the shell shows; both read and write the shared settings.
            Updates = updates;

            Tutorial = tutorial;

            #region Status dos campos

            // Because WhenAnyValue emits immediately, every status text is filled as soon as the
            // page is built.
            this.WhenAnyValue(vm => vm.IsDynamicAccelerationEnabled).Subscribe(_ =>
            {
                AccelerationStatus = IsDynamicAccelerationEnabled ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsLimitCuttingSpeed).Subscribe(_ =>
            {
                LimitCuttingSpeedStatus = IsLimitCuttingSpeed ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsLimitOutlineSpeed).Subscribe(_ =>
            {
                LimitOutlineSpeedStatus = IsLimitOutlineSpeed ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsLimitLineAdjustment).Subscribe(_ =>
            {
                LimitLineAdjustmentsStatus = IsLimitLineAdjustment ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsOverscanningEnabled).Subscribe(_ =>
            {
                UseOverscanningStatus = IsOverscanningEnabled ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsGenerationOrderByOperationType).Subscribe(_ =>
            {
                // Text describing the generation order: by operation type (fill, then outline,
                // then cut) or in the SVG layer order.
                GenerationOrderStatus = IsGenerationOrderByOperationType
                    ? "Preenchimento → Contorno → Corte"
                    : "Ordem das camadas do SVG";
            });

            this.WhenAnyValue(vm => vm.IsGenerateOnlySelectedObjects).Subscribe(_ =>
            {
                GenerateOnlySelectedObjectsStatus = IsGenerateOnlySelectedObjects ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsCrossHatchEnabledByDefault).Subscribe(_ =>
            {
                CrossHatchDefaultStatus = IsCrossHatchEnabledByDefault ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsBaseNetworkAddressManual).Subscribe(_ =>
            {
                BaseNetworkAddressManualStatus = IsBaseNetworkAddressManual ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsShowCurrentPositionEnabled).Subscribe(_ =>
            {
                ShowCurrentPositionStatus = IsShowCurrentPositionEnabled ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsObjectHighlightEnabled).Subscribe(_ =>
            {
                ObjectHighlightStatus = IsObjectHighlightEnabled ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsShowAllObjectsOutlineEnabled).Subscribe(_ =>
            {
                ShowAllObjectsOutlineStatus = IsShowAllObjectsOutlineEnabled ? "Ativado" : "Desativado";
            });

            this.WhenAnyValue(vm => vm.IsShowAllObjectsFillEnabled).Subscribe(_ =>
            {
                ShowAllObjectsFillStatus = IsShowAllObjectsFillEnabled ? "Ativado" : "Desativado";
            });

            // The bool emitted by WhenAnyValue is used directly instead of re-reading the
            // property.
            this.WhenAnyValue(vm => vm.UseMachineWorkArea).Subscribe(useMachine =>
            {
                WorkAreaModeStatus = useMachine ? "Da máquina conectada" : "Personalizado";

                // Ao religar "Da máquina", aplica as medidas da máquina — senão os campos
                // ficariam com os valores salvos do modo Personalizado.
                if (useMachine)
                    CartesianWorkArea.Instance.ApplyMachineValuesIfAvailable();
            });

            // Reaplica o retângulo da Área de Trabalho no modo personalizado a cada
            // mudança nos campos.
            this.WhenAnyValue(
                vm => vm.WorkAreaWidth,
                vm => vm.WorkAreaHeight)
                .Subscribe(_ =>
                {
                    // In machine mode the rectangle comes from the machine, so typed width and
                    // height values are only stored.
                    if (!UseMachineWorkArea)
                        CartesianWorkArea.Instance.RefreshFromSettings();
                });

            #endregion
        }
        #endregion

    }
}
