using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using static DorleLix.Modules.Shared.Utils.SettingsManager;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Components.Dialog;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Components.Tutorial;
using DorleLix.Modules.Shared.ViewModels.Tutorial;
using DorleLix.Modules.Shared.Components.LayerColorSettings;
using DorleLix.Modules.Shared.Components.StartupChoiceSettings;
using IconPacks.Avalonia.Lucide;
using DorleLix.Modules.Shared.Components.SettingsNavigation;

namespace DorleLix.Modules.Galvo.Pages.Settings;

/// <summary>
/// Page state for the settings screen. Every bridge property reads and writes Settings directly, so
/// Settings must be set before the view binds, or the first read throws.
/// </summary>
public class SettingsViewModel : ViewModelBase
{
    // Propriedade usada no XAML para montar a página de configurações.
    [Reactive]
    public DorleLix.Modules.Shared.Utils.SettingsManager.Settings? Settings { get; set; }

    // Atalho para as configurações de G-Code do Galvo.
    private GCodeSettings GCode => Settings.GCodeSettingsGalvo;

    // -------------------- Navegação entre categorias da tela de Configurações --------------------

    // Lista de categorias laterais.
    public ObservableCollection<SettingsSection> Sections { get; } = new();

    // Seção que está selecionada no momento.
    [Reactive]
    public SettingsSection? SelectedSection { get; set; }

    // Textos auxiliares mostrados embaixo de alguns toggles, usados só na interface.
    [Reactive]
    public string? AxisStatus { get; set; }

    [Reactive]
    public string? AccelerationStatus { get; set; }

    [Reactive]
    public string? LimitCuttingSpeedStatus { get; set; }

    [Reactive]
    public string? LimitOutlineSpeedStatus { get; set; }

    [Reactive]
    public string? LimitLineAdjustmentsStatus { get; set; }

    [Reactive]
    public string? UseOverscanningStatus { get; set; }

    [Reactive]
    public string? CrossHatchDefaultStatus { get; set; }

    [Reactive]
    public string? GenerationOrderStatus { get; set; }

    [Reactive]
    public string? GenerateOnlySelectedObjectsStatus { get; set; }

    [Reactive]
    public string? ObjectHighlightStatus { get; set; }

    [Reactive]
    public string? ShowAllObjectsOutlineStatus { get; set; }

    [Reactive]
    public string? ShowAllObjectsFillStatus { get; set; }

    [Reactive]
    public string? CenterSvgOnOpenStatus { get; set; }

    // Substitui os getters/setters repetidos das propriedades simples: chama o setter, anuncia a mudança
    // e evita repetir RaisePropertyChanged em toda propriedade.
    private void Set<T>(Action<T> setter, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Writes first and notifies after, so a binding that re-reads on the notification sees the
        // new value. It notifies even when the value did not change.
        setter(value);
        this.RaisePropertyChanged(propertyName);
    }

    // Mesma ideia do Set, mas para os campos que podem estar vazios na config – só salva quando o valor não é null.
    private void SetIfHasValue<T>(Action<T> setter, T? value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        where T : struct
    {
        // A cleared numeric box sends null. The stored value stays untouched and no change is
        // announced.
        if (!value.HasValue)
            return;

        // The name is passed on explicitly. Otherwise CallerMemberName inside Set would record
        // "SetIfHasValue" instead of the bound property.
        Set(setter, value.Value, propertyName);
    }

    // -------------------- Propriedades expostas como "ponte" de ida e volta com o settings.json --------------------

    // Liga novamente a conexão Galvo automaticamente quando o programa é aberto.
    public bool ReestablishGalvoConnectionOnStartup
    {
        // Like the other bridge setters, this only changes the in-memory settings and does not
        // save.
        get => Settings!.AppSettings.ReestabelecerConexaoGalvoAoAbrirPrograma;
        set => Set(v => Settings!.AppSettings.ReestabelecerConexaoGalvoAoAbrirPrograma = v, value);
    }

    // Dispara a busca automática de máquinas ao abrir o programa.
    public bool AutoScanForMachinesOnStartup
    {
        get => Settings!.AppSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma;
        set => Set(v => Settings!.AppSettings.BuscarMaquinasAutomaticamenteAoAbrirPrograma = v, value);
    }

    // Destaca o objeto selecionado na prévia da tela.
    public bool IsObjectHighlightEnabled
    {
        get => Settings!.AppSettings.MostrarDestaqueDoObjeto;
        set => Set(v => Settings!.AppSettings.MostrarDestaqueDoObjeto = v, value);
    }

    // Mostra o contorno de todos os objetos carregados, não só do selecionado.
    public bool IsShowAllObjectsOutlineEnabled
    {
        get => Settings!.AppSettings.MostrarContornoTodosObjetos;
        set => Set(v => Settings!.AppSettings.MostrarContornoTodosObjetos = v, value);
    }

    // Mostra o preenchimento de todos os objetos carregados, não só do selecionado.
    public bool IsShowAllObjectsFillEnabled
    {
        get => Settings!.AppSettings.MostrarPreenchimentoTodosObjetos;
        set => Set(v => Settings!.AppSettings.MostrarPreenchimentoTodosObjetos = v, value);
    }

    // Centraliza o svg ao abrir.
    public bool IsCenterSvgOnOpenEnabled
    {
        get => Settings!.GalvoSettings.CentralizarSvgAoAbrir;
        set => Set(v => Settings!.GalvoSettings.CentralizarSvgAoAbrir = v, value);
    }

    // A opção só aparece quando a máquina atual é Galvo.
    public bool IsCenterSvgOnOpenOptionVisible => Globals.CurrentMachineTypeEnum == MachineType.Galvo;

    // -------------------- Propriedades relacionadas ao SVG --------------------
    public LayerColorSettingsViewModel LayerColorSettings { get; } = new LayerColorSettingsViewModel(Globals.UserSettings);

    // Área de trabalho do Galvo. Usa o mesmo objeto global do resto do app.
    public Modules.Shared.Features.Svg.GalvoWorkArea WorkArea => Modules.Shared.Features.Svg.GalvoWorkArea.Instance;

    // Liga/desliga o modo de usar só a área exata do modelo detectado na máquina conectada.
    public bool UseMachineWorkArea
    {
        get => Settings!.GalvoSettings.UseMachineWorkArea;
        set => Set(v => Settings!.GalvoSettings.UseMachineWorkArea = v, value);
    }

    // Largura e altura personalizadas da área de trabalho, em mm, usadas quando UseMachineWorkArea está desligado.
    public float? WorkAreaWidth
    {
        get => Settings!.GalvoSettings.AreaWidth;
        set => SetIfHasValue(v => Settings!.GalvoSettings.AreaWidth = v, value);
    }

    // Passos (em mm) usados ao mover objetos com as setas do teclado.
    public double? ArrowNudgeStepMm
    {
        get => Settings!.AppSettings.PassoSetasMm;
        set => SetIfHasValue(v => Settings!.AppSettings.PassoSetasMm = v, value);
    }

    public double? ArrowNudgeLongStepMm
    {
        get => Settings!.AppSettings.PassoLongoSetasMm;
        set => SetIfHasValue(v => Settings!.AppSettings.PassoLongoSetasMm = v, value);
    }

    public float? WorkAreaHeight
    {
        get => Settings!.GalvoSettings.AreaHeight;
        set => SetIfHasValue(v => Settings!.GalvoSettings.AreaHeight = v, value);
    }

    [Reactive]
    public string? WorkAreaModeStatus { get; set; }

    // -------------------- Propriedades do G-code (ligação direta com GCodeSettings) --------------------

    // Limite máximo de velocidade de corte.
    public int? MaxCuttingSpeed
    {
        get => GCode.VelocidadeMaximaCorte;
        set => SetIfHasValue(v => GCode.VelocidadeMaximaCorte = v, value);
    }

    // Limite máximo de velocidade dos contornos.
    public int? MaxOutlineSpeed
    {
        get => GCode.VelocidadeMaximaContorno;
        set => SetIfHasValue(v => GCode.VelocidadeMaximaContorno = v, value);
    }

    // Offset aplicado nas linhas dos desenhos.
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

    // Ligar/desligar comportamento avançado da geração do G-code.
    public bool IsRotaryAxisEnabled
    {
        get => GCode.EixoRotativo;
        set => Set(v => GCode.EixoRotativo = v, value);
    }

    public bool IsDynamicAccelerationEnabled
    {
        get => GCode.AceleracaoDinamica;
        set => Set(v => GCode.AceleracaoDinamica = v, value);
    }

    // Habilitar e desabilitar o limite de velocidade de corte.
    public bool IsLimitCuttingSpeed
    {
        get => GCode.LimitarVelocidadeCorte;
        set => Set(v => GCode.LimitarVelocidadeCorte = v, value);
    }

    // Habilitar e desabilitar o limite de velocidade de contorno.
    public bool IsLimitOutlineSpeed
    {
        get => GCode.LimitarVelocidadeContorno;
        set => Set(v => GCode.LimitarVelocidadeContorno = v, value);
    }

    // Habilitar e desabilitar o ajuste de linha.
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

    // true = todos os objetos de preenchimento antes e depois os outlines e cortes.
    public bool IsGenerationOrderByOperationType
    {
        get => GCode.OrdenarGeracaoPorTipoOperacao;
        set => Set(v => GCode.OrdenarGeracaoPorTipoOperacao = v, value);
    }

    // true = gera o G-code somente com os objetos que estão selecionados.
    public bool IsGenerateOnlySelectedObjects
    {
        get => GCode.GerarSomenteObjetosSelecionados;
        set => Set(v => GCode.GerarSomenteObjetosSelecionados = v, value);
    }

    // Resoluções de preenchimento disponíveis no seletor da seção "Padrões de camada".
    [Reactive]
    public List<RasterResolution> FillingResolutionList { get; set; }

    public RasterResolution SelectedFillingResolution
    {
        get => GCode.DefaultFillingResolution;
        set
        {
            GCode.DefaultFillingResolution = value;

            // Choosing a preset also moves the spacing to that preset's value. If the resolution
            // has no preset spacing, the current spacing is kept.
            if (GetPresetLineSpacingMm(value) is float spacing)
                GCode.DefaultFillingLineSpacingMm = spacing;

            this.RaisePropertyChanged();
            // The spacing box is refreshed too, because the preset may have just changed it.
            this.RaisePropertyChanged(nameof(DefaultFillingLineSpacingMm));
        }
    }

    // Espaçamento padrão entre linhas do preenchimento, em mm (entra como espaçamento personalizado na resolução).
    public float? DefaultFillingLineSpacingMm
    {
        get => GCode.DefaultFillingLineSpacingMm;
        set
        {
            if (!value.HasValue)
                return;

            // Garante que o valor nunca vira zero nem negativo.
            float newValue = Math.Max(value.Value, 0.01f);

            // A write-back of the same spacing, for example when the box echoes the value after a
            // preset was picked, would otherwise switch the resolution to Customizado. Any
            // difference under 0.0001 mm counts as unchanged.
            if (GCode.DefaultFillingLineSpacingMm is float current && Math.Abs(current - newValue) < 0.0001f)
                return;

            // The value is clamped first, so 0 or -2 is stored as 0.01.
            GCode.DefaultFillingLineSpacingMm = newValue;
            // Any spacing typed by hand marks the resolution as custom, so the selector shows
            // Customizado instead of a preset that no longer matches.
            GCode.DefaultFillingResolution = RasterResolution.Customizado;

            this.RaisePropertyChanged(nameof(DefaultFillingLineSpacingMm));
            this.RaisePropertyChanged(nameof(SelectedFillingResolution));
        }
    }

    // Tipos (direções) de preenchimento, usados pelo seletor na seção "Padrões de camada".
    [Reactive]
    public List<RasterMode> FillingTypeList { get; set; }

    public RasterMode SelectedFillingType
    {
        get => GCode.DefaultFillingType;
        set => Set(v => GCode.DefaultFillingType = v, value);
    }

    // Ângulo do preenchimento (em graus).
    public float? DefaultFillingAngleDeg
    {
        get => GCode.DefaultFillingAngleDeg;
        set => SetIfHasValue(v => GCode.DefaultFillingAngleDeg = v, value);
    }

    // Hachura cruzada extra por cima do preenchimento: liga/desliga por padrão.
    public bool IsCrossHatchEnabledByDefault
    {
        get => GCode.DefaultCrossHatchEnabled;
        set => Set(v => GCode.DefaultCrossHatchEnabled = v, value);
    }

    // Ângulo extra da hachura cruzada (em graus).
    public float? DefaultFillingAngle2Deg
    {
        get => GCode.DefaultFillingAngle2Deg;
        set => SetIfHasValue(v => GCode.DefaultFillingAngle2Deg = v, value);
    }

    // Binding do XAML com o registro das funcionalidades por máquina.
    public MachineFeatures MachineFeatures => MachineFeatures.Instance;

    // Lista de modos de operação do G-code.
    [Reactive]
    public List<GcodeMode> GcodeModeList { get; set; }

    public GcodeMode SelectedGcodeMode
    {
        get => GCode.DefaultMode;
        set => Set(v => GCode.DefaultMode = v, value);
    }

    [Reactive]
    public List<WindowState> WindowStateList { get; set; }
    public WindowState AppWindowState
    {
        get => Settings!.AppSettings.EstadoDaJanela;
        set
        {
            // Unlike the plain bridge properties, this one takes effect at once on the open main
            // window and saves right away.
            Set(v => Settings!.AppSettings.EstadoDaJanela = v, value);

            // Aplica imediatamente no estado da janela para refletir a escolha do usuário na hora em que seleciona.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
                desktop.MainWindow.WindowState = value;

            // Saves on every change, including changes made while restoring defaults, which then
            // save a second time.
            SettingsManager.Instance.Save(Globals.UserSettings);
        }
    }

    // -------------------- Modo Escuro / Claro Toggle --------------------
    public List<string> AppThemeList { get; set; }
    public string PreferredTheme
    {
        get => Settings!.AppSettings.PreferredTheme;
        set { Set(v => Settings!.AppSettings.PreferredTheme = v, value); }
    }

    // -------------------- Escolha de qual tela inicial o app abre ao arrancar --------------------

    // Filho dono da parte inteira de "tela inicial": lista das escolhas + valor + persistência.
    public StartupChoiceSettingsViewModel StartupChoiceSettings { get; }

    // Seção/conteúdo de atualizações, num ViewModel filho próprio.
    public UpdatesViewModel Updates { get; }
    public TutorialViewModel Tutorial { get; }

    // Aplica a escolha nova, persiste e oferece reiniciar.
    private void ApplyStartupSelection(StartupChoiceOption option)
    {
        // Linha só faz sentido para "conjunto de parâmetros de gcode"; nas outras escolhas preserva a última linha digitada.
        string lineToSave = option.Line == 0
            ? Settings!.AppSettings.StartupLine
            : option.Line.ToString();

        // Picking the option that is already active neither saves nor offers a restart.
        if (Settings!.AppSettings.StartupChoice == option.StartupChoice && Settings.AppSettings.StartupLine == lineToSave)
            return;

        Settings.AppSettings.StartupChoice = option.StartupChoice;
        Settings.AppSettings.StartupLine = lineToSave;
        SettingsManager.Instance.Save(Globals.UserSettings);

        this.RaisePropertyChanged(nameof(StartupChoice));
        // The restart prompt is not awaited, so the selection finishes right away and the dialog
        // answer is handled later.
        _ = OfferRestartAsync();
    }

    // Espelho de AppSettings.StartupChoice.
    public string StartupChoice
    {
        get => Settings!.AppSettings.StartupChoice;
        set
        {
            // The old value is read before Set overwrites it, so the comparison below can tell
            // whether it really changed.
            string previousValue = Settings!.AppSettings.StartupChoice;

            Set(v => Settings!.AppSettings.StartupChoice = v, value);

            // A restart is offered only on a real change. Resetting to the value already in place
            // stays silent.
            if (previousValue != value)
                _ = OfferRestartAsync();
        }
    }

    // Diálogo que oferece reiniciar o programa depois de mudar a tela inicial.
    public PopupDialogViewModel RestartConfirmationDialog { get; }

    private async Task OfferRestartAsync()
    {
        // Both restart paths share this one dialog, so the message is set again on every open.
        RestartConfirmationDialog.Message = "A nova tela inicial só passa a valer a partir da próxima vez que o programa abrir. Deseja reiniciar o programa agora?";

        if (await RestartConfirmationDialog.OpenAsync() == PopupDialogResult.Sim)
            AppRestarter.RequestRestart();
    }

    // Diálogo de confirmação usado pelo botão "Restaurar padrões" do título de cada seção.
    public PopupDialogViewModel RestoreDefaultsConfirmationDialog { get; }

    // -------------------- Seções do menu lateral de configurações --------------------
    public SettingsSection GeneralSection { get; }
    public SettingsSection MachineConnectionSection { get; }
    public SettingsSection WorkAreaSection { get; }
    public SettingsSection ViewSection { get; }
    public SettingsSection LayerDefaultsSection { get; }
    public SettingsSection GCodeGenerationSection { get; }

    /// <summary>
    /// Built like the Cartesian settings page: the same sections and dialogs over the shared
    /// settings, with the shell's updates and tutorial and the account for the startup choice.
    /// </summary>
    public SettingsViewModel(UpdatesViewModel updates, TutorialViewModel tutorial, Modules.Shared.Components.Account.AccountViewModel account)
    {
        GcodeModeList = Enum.GetValues<GcodeMode>().ToList();
        FillingTypeList = Enum.GetValues<RasterMode>().ToList();
        FillingResolutionList = Enum.GetValues<RasterResolution>().ToList();
        WindowStateList = Enum.GetValues<WindowState>().ToList();
        AppThemeList = new() { "Light", "Dark" };
        RestartConfirmationDialog = new PopupDialogViewModel { Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao };
        RestoreDefaultsConfirmationDialog = new PopupDialogViewModel { Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao };

        GeneralSection = BuildSection("Geral", PackIconLucideKind.Settings, ApplyGeneralDefaults);
        MachineConnectionSection = BuildSection("Máquina / Conexão", PackIconLucideKind.Cable, ApplyMachineConnectionDefaults);
        WorkAreaSection = BuildSection("Área de Trabalho", PackIconLucideKind.SquareDashed, ApplyWorkAreaDefaults);
        ViewSection = BuildSection("Visualização", PackIconLucideKind.Eye, ApplyViewDefaults);
        LayerDefaultsSection = BuildSection("Configurações Padrão de Camada", PackIconLucideKind.Layers, ApplyLayerDefaults);
        GCodeGenerationSection = BuildSection("Geração de G-Code", PackIconLucideKind.FileCode, ApplyGCodeGenerationDefaults);
        foreach (var section in new[] { GeneralSection, WorkAreaSection, MachineConnectionSection, LayerDefaultsSection, GCodeGenerationSection, ViewSection })
            Sections.Add(section);

        // The first emission comes from the initial value; only later section changes save.
        var firstSelection = true;
        this.WhenAnyValue(vm => vm.SelectedSection)
            .Subscribe(selected =>
            {
                foreach (var section in Sections)
                    section.IsSelected = ReferenceEquals(section, selected);

                if (!firstSelection)
                    SettingsManager.Instance.Save(Globals.UserSettings);

                firstSelection = false;
            });

        // Settings is set before the status subscriptions, which emit at once and read through it.
        Settings = Globals.UserSettings;
        StartupChoiceSettings = new StartupChoiceSettingsViewModel(ApplyStartupSelection, account);
        Updates = updates;
        Tutorial = tutorial;

        this.WhenAnyValue(vm => vm.IsRotaryAxisEnabled).Subscribe(OnStatusChanged);
        this.WhenAnyValue(vm => vm.IsDynamicAccelerationEnabled).Subscribe(OnAccelerationStatusChanged);
        this.WhenAnyValue(vm => vm.IsLimitCuttingSpeed).Subscribe(OnLimitCuttingSpeedStatusChanged);
        this.WhenAnyValue(vm => vm.IsLimitOutlineSpeed).Subscribe(OnLimitOutlineSpeedStatusChanged);
        this.WhenAnyValue(vm => vm.IsLimitLineAdjustment).Subscribe(OnLimitLineAdjustmentsStatusChanged);
        this.WhenAnyValue(vm => vm.IsOverscanningEnabled).Subscribe(OnUseOverscanningStatusChanged);
        this.WhenAnyValue(vm => vm.IsGenerationOrderByOperationType).Subscribe(OnGenerationOrderStatusChanged);
        this.WhenAnyValue(vm => vm.IsGenerateOnlySelectedObjects).Subscribe(OnGenerateOnlySelectedObjectsStatusChanged);
        this.WhenAnyValue(vm => vm.IsCrossHatchEnabledByDefault).Subscribe(OnCrossHatchDefaultStatusChanged);
        this.WhenAnyValue(vm => vm.IsObjectHighlightEnabled).Subscribe(OnObjectHighlightStatusChanged);
        this.WhenAnyValue(vm => vm.IsShowAllObjectsOutlineEnabled).Subscribe(OnShowAllObjectsOutlineStatusChanged);
        this.WhenAnyValue(vm => vm.IsShowAllObjectsFillEnabled).Subscribe(OnShowAllObjectsFillStatusChanged);
        this.WhenAnyValue(vm => vm.IsCenterSvgOnOpenEnabled).Subscribe(OnCenterSvgOnOpenStatusChanged);
        this.WhenAnyValue(vm => vm.UseMachineWorkArea).Subscribe(OnUseMachineWorkAreaChanged);
        this.WhenAnyValue(vm => vm.WorkAreaWidth, vm => vm.WorkAreaHeight).Subscribe(OnMachineWorkAreaChanged);
    }

    /// <summary>
    /// The title is captured for the restore command, so the confirmation message names the section
    /// being reset.
    /// </summary>
    private SettingsSection BuildSection(string title, PackIconLucideKind icon, Action applyDefaults)
    {
        return new SettingsSection
        {
            Title = title,
            Icon = icon,
            RestoreDefaultsCommand = ReactiveCommand.CreateFromTask(() => RestoreSectionDefaultsAsync(title, applyDefaults))
        };
    }

    private async Task RestoreSectionDefaultsAsync(string sectionTitle, Action apply)
    {
        RestoreDefaultsConfirmationDialog.Message = $"Isso vai restaurar as configurações de \"{sectionTitle}\" para os valores padrão de fábrica, perdendo qualquer personalização feita nesta seção. Deseja continuar?";

        PopupDialogResult result = await RestoreDefaultsConfirmationDialog.OpenAsync();

        // Any answer other than Sim, including closing the dialog, leaves every setting untouched.
        if (result != PopupDialogResult.Sim)
            return;

        // Defaults go through the bridge properties so bindings and status texts update. A single
        // save follows once the whole section is reset.
        apply();
        SettingsManager.Instance.Save(Globals.UserSettings);
    }

    // Cada um sobrescreve os campos correspondentes com valores novos do AppSettings/GalvoSettings/GCodeSettings
    // (aproveita o construtor que já preenche os defaults de fábrica).
    private void ApplyGeneralDefaults()
    {
        AppSettings defaults = new();
        AppWindowState = defaults.EstadoDaJanela;
        PreferredTheme = defaults.PreferredTheme;
        // Goes through the property, so a default that differs from the current choice also offers
        // a restart.
        StartupChoice = defaults.StartupChoice;
        // StartupLine has no bridge property, so it is written directly. RefreshSelection comes
        // after both the choice and the line are set, so the child view reads the final pair.
        Settings!.AppSettings.StartupLine = defaults.StartupLine;
        StartupChoiceSettings.RefreshSelection();
        // Só reseta pelo Updates quando ele existe.
        if (Updates != null)
            Updates.AutoCheckEnabled = defaults.VerificarAtualizacoesAutomaticamente;
        else
            Settings!.AppSettings.VerificarAtualizacoesAutomaticamente = defaults.VerificarAtualizacoesAutomaticamente;
    }

    private void ApplyMachineConnectionDefaults()
    {
        AppSettings defaults = new();
        ReestablishGalvoConnectionOnStartup = defaults.ReestabelecerConexaoGalvoAoAbrirPrograma;
        AutoScanForMachinesOnStartup = defaults.BuscarMaquinasAutomaticamenteAoAbrirPrograma;
    }

    private void ApplyWorkAreaDefaults()
    {
        GalvoSettings defaults = new();
        IsCenterSvgOnOpenEnabled = defaults.CentralizarSvgAoAbrir;
        // Width, height and nudge steps are nullable. If a default is null, SetIfHasValue skips it
        // and the current value stays.
        WorkAreaWidth = defaults.AreaWidth;
        WorkAreaHeight = defaults.AreaHeight;
        UseMachineWorkArea = defaults.UseMachineWorkArea;
        AppSettings appDefaults = new();
        ArrowNudgeStepMm = appDefaults.PassoSetasMm;
        ArrowNudgeLongStepMm = appDefaults.PassoLongoSetasMm;
        // Runs after the width, height and mode are written, so the work area is rebuilt from the
        // restored values.
        WorkArea.RefreshFromSettings();
    }

    private void ApplyViewDefaults()
    {
        AppSettings defaults = new();
        IsObjectHighlightEnabled = defaults.MostrarDestaqueDoObjeto;
        IsShowAllObjectsOutlineEnabled = defaults.MostrarContornoTodosObjetos;
        IsShowAllObjectsFillEnabled = defaults.MostrarPreenchimentoTodosObjetos;
        // Layer colours are reset in their own view model, which is not part of the save step made
        // afterwards by this page.
        LayerColorSettings.ResetAll();
    }

    private void ApplyLayerDefaults()
    {
        GCodeSettings defaults = new();
        SelectedGcodeMode = defaults.DefaultMode;
        // Null defaults for power, velocity, passes, threshold or angles leave the current values
        // in place.
        DefaultPower = defaults.DefaultPotency;
        DefaultVelocity = defaults.DefaultVelocity;
        DefaultPasses = defaults.DefaultPasses;
        SelectedFillingType = defaults.DefaultFillingType;
        DefaultThreshold = defaults.ThresholdPadrao;
        // The filling spacing has no separate reset. It follows the preset of this resolution, or
        // stays as is when the resolution has no preset spacing.
        SelectedFillingResolution = defaults.DefaultFillingResolution;
        DefaultFillingAngleDeg = defaults.DefaultFillingAngleDeg;
        IsCrossHatchEnabledByDefault = defaults.DefaultCrossHatchEnabled;
        DefaultFillingAngle2Deg = defaults.DefaultFillingAngle2Deg;
    }

    private void ApplyGCodeGenerationDefaults()
    {
        GCodeSettings defaults = new();
        // Each limit flag is restored before its value. Both go through SetIfHasValue or Set, so a
        // null value default keeps the current number.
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
        IsDynamicAccelerationEnabled = defaults.AceleracaoDinamica;
        IsRotaryAxisEnabled = defaults.EixoRotativo;
    }

    // Atualiza os textos de status que ficam embaixo de cada toggle.
    private void OnStatusChanged(bool a) => AxisStatus = IsRotaryAxisEnabled ? "Ativado" : "Desativado";

    private void OnAccelerationStatusChanged(bool a) => AccelerationStatus = IsDynamicAccelerationEnabled ? "Ativado" : "Desativado";

    private void OnLimitCuttingSpeedStatusChanged(bool a) => LimitCuttingSpeedStatus = IsLimitCuttingSpeed ? "Ativado" : "Desativado";

    private void OnLimitOutlineSpeedStatusChanged(bool a) => LimitOutlineSpeedStatus = IsLimitOutlineSpeed ? "Ativado" : "Desativado";

    private void OnLimitLineAdjustmentsStatusChanged(bool a) => LimitLineAdjustmentsStatus = IsLimitLineAdjustment ? "Ativado" : "Desativado";

    private void OnUseOverscanningStatusChanged(bool a) => UseOverscanningStatus = IsOverscanningEnabled ? "Ativado" : "Desativado";

    /// <summary>
    /// This text describes the order rather than on or off: true means fill, then outline, then
    /// cut, and false keeps the SVG layer order.
    /// </summary>
    private void OnGenerationOrderStatusChanged(bool a) => GenerationOrderStatus = IsGenerationOrderByOperationType ?
        "Preenchimento → Contorno → Corte" : "Ordem das camadas do SVG";

    private void OnGenerateOnlySelectedObjectsStatusChanged(bool a) => GenerateOnlySelectedObjectsStatus = IsGenerateOnlySelectedObjects ? "Ativado" : "Desativado";

    private void OnCrossHatchDefaultStatusChanged(bool a) => CrossHatchDefaultStatus = IsCrossHatchEnabledByDefault ? "Ativado" : "Desativado";

    private void OnObjectHighlightStatusChanged(bool a) => ObjectHighlightStatus = IsObjectHighlightEnabled ? "Ativado" : "Desativado";

    private void OnShowAllObjectsOutlineStatusChanged(bool a) => ShowAllObjectsOutlineStatus = IsShowAllObjectsOutlineEnabled ? "Ativado" : "Desativado";

    private void OnShowAllObjectsFillStatusChanged(bool a) => ShowAllObjectsFillStatus = IsShowAllObjectsFillEnabled ? "Ativado" : "Desativado";

    private void OnCenterSvgOnOpenStatusChanged(bool a) => CenterSvgOnOpenStatus = IsCenterSvgOnOpenEnabled ? "Ativado" : "Desativado";

    /// <summary>
    /// Switching back to the machine model applies the machine's size immediately, if one is
    /// available. Switching to custom keeps the current size.
    /// </summary>
    private void OnUseMachineWorkAreaChanged(bool useMachine)
    {
        WorkAreaModeStatus = useMachine ? "Do modelo da máquina" : "Personalizado";

        // Religar "do modelo da máquina" traz o valor da máquina de volta na hora.
        if (useMachine)
            WorkArea.ApplyMachineValuesIfAvailable();
    }

    // Quando a área da máquina muda e o modo personalizado está ativo, recarrega a área a partir das configurações.
    private void OnMachineWorkAreaChanged((float? width, float? height) _)
    {
        // While the machine model is in use, the new machine size is not reloaded here. Only the
        // custom mode reloads its area from the settings.
        if (!UseMachineWorkArea)
            WorkArea.RefreshFromSettings();
    }
}
