/*
 * Backs the materials screen for one machine model at a time. It loads that model's list from
 * MaterialsManager, then filters, sorts and pages it for the table, and it drives the edit panel,
 * duplication, deletion, per-item and factory restores, JSON import and export, and the parameters
 * of a generated SVG test grid. Changing SelectedModelIndex reloads `_materialsFull` and switches
 * the QPulse labels. Changing the search, sort or type filter resets to page zero and rebuilds
 * `_filteredSorted`, while changing PageIndex only refills `Materials`. Every add, update, delete,
 * restore or import goes through the manager and is followed by LoadFromManager, and results for
 * the host leave through events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using GcodeMode = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon.GcodeMode;
using RasterResolution = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon.RasterResolution;
using SvgGcodeConverter = DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;

namespace DorleLix.Modules.Shared.Pages.Materials;

/// <summary>
/// ViewModel da tela de materiais. Opera sobre os materiais do modelo selecionado (o modelo de
/// máquina atualmente em uso).
/// </summary>
public class MaterialsViewModel : ViewModelBase
{
    /// <summary>
    /// Machine type fixed at construction; it picks the speed unit and ranges and is passed to the
    /// SVG test factory.
    /// </summary>
    private readonly MachineType _machineType;
    private readonly MaterialsManager _manager;
    private readonly IFileDialogService _fileDialogService;
    /// <summary>
    /// Models shown in the selector, filtered once in the constructor; SelectedModelIndex indexes
    /// into this list, so its order defines the index meaning.
    /// </summary>
    private readonly List<MachineModel> _availableModels;
    /// <summary>
    /// Complete material list of the selected model, replaced on every reload; duplicate checks,
    /// select-all and export work on this list, not on the visible page.
    /// </summary>
    private List<Material> _materialsFull = [];
    /// <summary>
    /// Filtered and sorted view of `_materialsFull`; paging slices this list into `Materials`.
    /// </summary>
    private List<Material> _filteredSorted = [];

    /// <summary>Nomes de exibição dos modelos disponíveis, na mesma ordem de `_availableModels`.</summary>
    public List<string> ModelDisplayNames { get; }

    /// <summary>Índice do modelo exibido.</summary>
    [Reactive] public int SelectedModelIndex { get; set; }
    private MachineModel SelectedModel => _availableModels[SelectedModelIndex];
    /// <summary>
    /// Holds only the current page (at most PageSize items); it is cleared and refilled by
    /// ApplyPage rather than replaced, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<Material> Materials { get; } = [];
    /// <summary>
    /// Set once from SpeedUnit in the constructor; unlike the power headers, these never change
    /// when the model changes.
    /// </summary>
    public string SpeedColumnHeader { get; }
    public string SpeedColumnHeaderShort { get; }
    public string SpeedUnit { get; }

    /// <summary>Verdadeiro quando o modelo atual usa QPulse no lugar da potência (em µs).</summary>
    [Reactive] public bool UsesQPulse { get; private set; }
    /// <summary>
    /// Switched between power and pulse text by ApplyQPulseColumn whenever the selected model
    /// changes.
    /// </summary>
    [Reactive] public string PowerColumnHeader { get; private set; } = "POTÊNCIA (%)";
    [Reactive] public string PowerColumnHeaderShort { get; private set; } = "POT. (%)";

    /// <summary>
    /// IsEmpty means the model has no materials at all, while HasNoResults means materials exist
    /// but the current filter or search hides all of them.
    /// </summary>
    [Reactive] public bool IsEmpty { get; private set; } = true;
    [Reactive] public bool HasNoResults { get; private set; }
    /// <summary>
    /// Toggling this sets the export flag on every material of the model, including those hidden by
    /// the filter or on other pages.
    /// </summary>
    [Reactive] public bool SelectAllForExport { get; set; }

    /// <summary>
    /// One dialog instance is reused; its Message is overwritten right before each OpenAsync call.
    /// </summary>
    public PopupDialogViewModel RestoreDefaultDialog { get; } = new()
    {
        Title = "Restaurar padrão",
        Icon = IconPacks.Avalonia.Lucide.PackIconLucideKind.TriangleAlert,
        Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
    };
    public PopupDialogViewModel DeleteDialog { get; } = new()
    {
        Title = "Excluir material",
        Icon = IconPacks.Avalonia.Lucide.PackIconLucideKind.TriangleAlert,
        Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
    };

    /// <summary>
    /// Shared by JSON import and factory restore; its UsesQPulse is kept in step with the listing
    /// by ApplyQPulseColumn.
    /// </summary>
    public MaterialImportDialogViewModel ImportDialog { get; } = new();

    private static readonly FilePickerFileType MaterialsFileType = new("Materiais (JSON)")
    {
        Patterns = ["*.json"],
        MimeTypes = ["application/json"]
    };

    /// <summary>
    /// Matches a trailing number in parentheses plus any whitespace before it, so "Acrílico (3)"
    /// becomes "Acrílico" before a copy name is built.
    /// </summary>
    private static readonly Regex CopySuffixRegex = new(@"\s*\(\d+\)$", RegexOptions.Compiled);

    // ----------------------------------------------------------------
    // Filtro / ordenação
    // ----------------------------------------------------------------
    public  IReadOnlyList<string> MaterialTypes { get; } = [nameof(GcodeMode.Preenchimento), nameof(GcodeMode.Corte), nameof(GcodeMode.Contorno)];
    [Reactive] public string SearchText { get; set; } = "";
    /// <summary>
    /// GcodeMode.None means no type filter; RotateTypeFilter leaves None on the first step and the
    /// cycle never returns to it.
    /// </summary>
    [Reactive] public GcodeMode TypeFilter { get; set; } = GcodeMode.None;
    private readonly ObservableAsPropertyHelper<string> _typeFilterLabel;
    public string TypeFilterLabel => _typeFilterLabel.Value;
    /// <summary>
    /// Null means unsorted (manager order); once a column is clicked, DoSort never sets it back to
    /// null.
    /// </summary>
    [Reactive] public MaterialSortColumn? SortColumn { get; set; }
    [Reactive] public bool SortDescending { get; set; }
    private readonly ObservableAsPropertyHelper<IconPacks.Avalonia.Lucide.PackIconLucideKind> _typeSortIcon;
    private readonly ObservableAsPropertyHelper<IconPacks.Avalonia.Lucide.PackIconLucideKind> _nameSortIcon;
    private readonly ObservableAsPropertyHelper<IconPacks.Avalonia.Lucide.PackIconLucideKind> _specSortIcon;
    private readonly ObservableAsPropertyHelper<IconPacks.Avalonia.Lucide.PackIconLucideKind> _velocitySortIcon;
    private readonly ObservableAsPropertyHelper<IconPacks.Avalonia.Lucide.PackIconLucideKind> _powerSortIcon;
    private readonly ObservableAsPropertyHelper<IconPacks.Avalonia.Lucide.PackIconLucideKind> _passesSortIcon;
    public IconPacks.Avalonia.Lucide.PackIconLucideKind TypeSortIcon => _typeSortIcon.Value;
    public IconPacks.Avalonia.Lucide.PackIconLucideKind NameSortIcon => _nameSortIcon.Value;
    public IconPacks.Avalonia.Lucide.PackIconLucideKind SpecSortIcon => _specSortIcon.Value;
    public IconPacks.Avalonia.Lucide.PackIconLucideKind VelocitySortIcon => _velocitySortIcon.Value;
    public IconPacks.Avalonia.Lucide.PackIconLucideKind PowerSortIcon => _powerSortIcon.Value;
    public IconPacks.Avalonia.Lucide.PackIconLucideKind PassesSortIcon => _passesSortIcon.Value;

    // ciclo: (sem filtro) -> Corte -> Preenchimento -> Contorno -> Corte
    private static readonly Dictionary<GcodeMode, GcodeMode> TypeFilterTransitions = new()
    {
        [GcodeMode.Corte]       = GcodeMode.Preenchimento,
        [GcodeMode.Preenchimento] = GcodeMode.Contorno,
        [GcodeMode.Contorno]   = GcodeMode.Corte,
        [GcodeMode.None]   = GcodeMode.Corte
    };

    // ----------------------------------------------------------------
    // Paginação
    // ----------------------------------------------------------------
    public const int PageSize = 10;
    /// <summary>
    /// Zero-based; ApplyFilterAndSort clamps it to the last page when the filtered list shrinks.
    /// </summary>
    [Reactive] public int PageIndex { get; set; }
    /// <summary>
    /// Never below 1, so an empty list still shows "Página 1 de 1".
    /// </summary>
    [Reactive] public int TotalPages { get; private set; } = 1;
    private readonly ObservableAsPropertyHelper<string> _pageLabel;
    public string PageLabel => _pageLabel.Value;

    public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
    public ReactiveCommand<Unit, Unit> PrevPageCommand { get; }

    // ----------------------------------------------------------------
    // Edição (painel ao lado da tabela)
    // ----------------------------------------------------------------
    [Reactive] public bool IsEditing { get; set; }
    [Reactive] public string EditTitle { get; set; } = "Novo material";
    [Reactive] public string EditName { get; set; } = "";
    [Reactive] public string EditSpec { get; set; } = "";
    [Reactive] public string EditType { get; set; } = nameof(GcodeMode.Preenchimento);
    [Reactive] public double EditVelocity { get; set; }
    [Reactive] public double EditPower { get; set; }
    [Reactive] public double EditQPulseUs { get; set; } = 5;
    [Reactive] public int EditPasses { get; set; } = 1;
    /// <summary>
    /// Null while adding a new material and set to the edited material's Id otherwise; IsDuplicate
    /// uses it to exclude the material under edit from the duplicate check.
    /// </summary>
    private Guid? _editingId;
    /// <summary>
    /// Empty text when the name is blank or unique, otherwise the warning shown next to the edit
    /// form.
    /// </summary>
    private readonly ObservableAsPropertyHelper<string> _editDuplicateWarning;
    public string EditDuplicateWarning => _editDuplicateWarning.Value;

    // ----------------------------------------------------------------
    // Teste SVG
    // ----------------------------------------------------------------
    [Reactive] public bool IsConfiguringSvgTest { get; set; }
    [Reactive] public double SquareSizeMm { get; set; } = 5;
    [Reactive] public double SquareGapMm { get; set; } = 3;
    [Reactive] public int PowerSteps { get; set; } = 4;
    [Reactive] public int SpeedSteps { get; set; } = 4;
    [Reactive] public float PowerStart { get; set; } = 20;
    [Reactive] public float PowerEnd { get; set; } = 100;
    /// <summary>
    /// Both speed endpoints are assigned in the constructor from the machine type.
    /// </summary>
    [Reactive] public int SpeedStart { get; set; }
    [Reactive] public int SpeedEnd { get; set; }
    [Reactive] public bool EnableLegend { get; set; } = true;
    [Reactive] public double LegendFontSizeMm { get; set; } = 3;

    [Reactive] public int TestPasses { get; set; } = 1;
    [Reactive] public float LegendPower { get; set; } = 20;
    [Reactive] public int LegendSpeed { get; set; }
    /// <summary>
    /// Cycled by RotateTestMode with the same transition table as the listing filter.
    /// </summary>
    [Reactive] public GcodeMode TestMode { get; set; } = GcodeMode.Preenchimento;

    /// <summary>Verdadeiro quando o teste varia o pulso (QPulse) em vez da potência.</summary>
    [Reactive] public bool IsQPulseTest { get; private set; }

    /// <summary>Rótulo da linha extra do teste (pulso ou potência, conforme o modelo).</summary>
    [Reactive] public string RowStepsLabel { get; private set; } = "LINHAS | POT.";

    /// <summary>Rótulo do mínimo da variável extra (usado em "Potência para preview" e na seção de linhas).</summary>
    [Reactive] public string RowMinLabel { get; private set; } = "POT. MÍNIMA (%)";

    /// <summary>Rótulo do máximo da variável extra (usado na seção de linhas).</summary>
    [Reactive] public string RowMaxLabel { get; private set; } = "POT. MÁXIMA (%)";

    /// <summary>Sufixo exibido após o valor da linha de máximo (% ou µs).</summary>
    [Reactive] public string RowUnit { get; private set; } = "%";

    /// <summary>Teto do campo de mínimo da variável extra: 50 para o QPulse, 100 para a potência.</summary>
    [Reactive] public decimal RowMaximum { get; private set; } = 100m;

    /// <summary>Rótulo da coluna do eixo Y (Potência ou Pulso) na legenda de correspondência.</summary>
    [Reactive] public string LegendRowLabel { get; private set; } = "Potência";

    private readonly ObservableAsPropertyHelper<string> _testModeLabel;
    /// <summary>Rótulo do modo fixo atualmente selecionado no teste (Corte, Preenchimento ou Contorno).</summary>
    public string TestModeLabel => _testModeLabel.Value;

    /// <summary>Resoluções predefinidas de gravação disponíveis no seletor.</summary>
    public IReadOnlyList<RasterResolution> AvailableResolutions { get; } =
        Enum.GetValues<RasterResolution>().ToList();

    /// <summary>
    /// Starts as Customizado so the initial 0.08 mm spacing is not tied to any preset.
    /// </summary>
    private RasterResolution _testResolution = RasterResolution.Customizado;

    /// <summary>
    /// Resolução selecionada no seletor de gravação do teste. Ao escolher uma resolução predefinida,
    /// o campo de espaçamento é preenchido com seu valor, mas continua editável — editá-lo cai para "Customizado".
    /// </summary>
    public RasterResolution TestResolution
    {
        get => _testResolution;
        set
        {
            _testResolution = value;
            // Writes the backing field rather than LineSpacingMm so the spacing setter does not
            // immediately flip the resolution back to Customizado; when no preset spacing is
            // returned, the current spacing is kept.
            if (SvgGcodeConverter.GCodeCommon.GetPresetLineSpacingMm(value) is { } spacing) _lineSpacingMm = spacing;
            // There is no equality check here, so setting the same resolution still raises both
            // notifications.
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(LineSpacingMm));
        }
    }

    private float _lineSpacingMm = 0.08f;
    /// <summary>
    /// Espaçamento entre linhas do teste, em mm. Mínimo 0.01 para nunca entrar em divisão/loop com zero.
    /// Editar manualmente marca a resolução como Customizada, sem reverter pra uma predefinida.
    /// </summary>
    public float LineSpacingMm
    {
        get => _lineSpacingMm;
        set
        {
            // Clamps, for example, 0 or -1 to 0.01 mm.
            float clamped = Math.Max(value, 0.01f);
            // Ignoring near-equal writes keeps a binding that echoes the same value back from
            // marking a preset resolution as Customizado.
            if (Math.Abs(_lineSpacingMm - clamped) < 0.0001f) return;
            _lineSpacingMm = clamped;
            // Going through the TestResolution setter instead would apply a preset's spacing and
            // undo the manual edit.
            _testResolution = RasterResolution.Customizado; // atribui direto, sem passar pelo setter
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(TestResolution));
        }
    }

    private readonly ObservableAsPropertyHelper<string> _legendPreviewText;
    public string LegendPreviewText => _legendPreviewText.Value;

    /// <summary>
    /// Atualiza o modo fixo do teste aplicando a mesma transição ciclica de `RotateTypeFilter`,
    /// partindo de `TestMode` no lugar do filtro da listagem.
    /// </summary>
    private void RotateTestMode()
    {
        // A mode missing from the table leaves TestMode unchanged.
        if (TypeFilterTransitions.TryGetValue(TestMode, out var nextMode))
            TestMode = nextMode;
    }

    /// <summary>
    /// All commands are created in the constructor; only SaveEditCommand, NextPageCommand and
    /// PrevPageCommand have can-execute conditions.
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddCommand { get; }
    public ReactiveCommand<Material, Unit> EditCommand { get; }
    public ReactiveCommand<Material, Unit> DuplicateCommand { get; }
    public ReactiveCommand<Material, Unit> DeleteCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveEditCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelEditCommand { get; }
    public ReactiveCommand<MaterialSortColumn, Unit> SortCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportCommand { get; }
    public ReactiveCommand<Material, Unit> SelectCommand { get; }
    public ReactiveCommand<Material, Unit> RestoreDefaultCommand { get; }
    public ReactiveCommand<Unit, Unit> RestoreFactoryDefaultsCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleSvgTestConfigCommand { get; }
    public ReactiveCommand<Unit, Unit> GenerateSvgTestCommand { get; }
    public ReactiveCommand<Unit, Unit> RotateTypeFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> RotateTestModeCommand { get; }

    /// <summary>Host da tela: exibe a mensagem de sucesso passada.</summary>
    public event Action<string>? ToastRequested;

    /// <summary>
    /// Host da tela: exibe a notificação de alerta/falha. Usada quando uma operação falha ou não
    /// pode ser feita.
    /// </summary>
    public event Action<string>? WarningToastRequested;

    /// <summary>
    /// Host da tela: o material escolhido para uso no job.
    /// </summary>
    public event Action<Material>? MaterialSelected;

    /// <summary>
    /// Host da tela: o caminho do arquivo de teste gerado, para ser aberto pela tela de edição.
    /// </summary>
    public event Action<string>? OpenSvgTestRequested;

    public MaterialsViewModel(MachineType machineType, MaterialsManager manager, IFileDialogService fileDialogService)
    {
        _machineType = machineType;
        _manager = manager;
        _fileDialogService = fileDialogService;
        // Galvo machines use mm/s with a default test speed range of 100 to 500; every other type
        // uses percent with 30 to 80.
        SpeedUnit = machineType == MachineType.Galvo ? "mm/s" : "%";
        SpeedStart = machineType == MachineType.Galvo ? 100 : 30;
        SpeedEnd = machineType == MachineType.Galvo ? 500 : 80;
        // The legend speed starts at the top of the speed range.
        LegendSpeed = SpeedEnd;
        SpeedColumnHeader = $"VELOCIDADE ({SpeedUnit})";
        SpeedColumnHeaderShort = $"VEL. ({SpeedUnit})";

        // Trocar de modelo já aplica os materiais e o modo QPulse desse modelo.
        var line = Globals.MachineLineOf(machineType);
        // Keeps models whose machine type matches and that the machine line allows, and drops
        // None, LMW200 and DueFlow2ProSS; SelectModel maps the last one onto DueFlow2Pro.
        _availableModels = Enum.GetValues<MachineModel>()
            .Where(m => m is not (MachineModel.None or MachineModel.LMW200 or MachineModel.DueFlow2ProSS)
                        && MaterialsManager.GetMachineType(m) == machineType
                        && MachineLines.AllowsModel(line, m))
            .ToList();
        // Parallel to `_availableModels`, so a combo box index maps directly to
        // SelectedModelIndex.
        ModelDisplayNames = _availableModels.Select(m => m.GetDescription()).ToList();
        // WhenAnyValue emits the current value on subscription, so this also performs the first
        // load for index 0 during construction.
        this.WhenAnyValue(x => x.SelectedModelIndex)
            .Subscribe(_ =>
            {
                LoadFromManager();
                // DueUltra is the only model switched to pulse mode by this code; both the test
                // setup and the listing columns follow it.
                ApplyQPulseTestMode(SelectedModel == MachineModel.DueUltra);
                ApplyQPulseColumn(SelectedModel == MachineModel.DueUltra);
            });

        // Also fires once on subscription, producing the initial filtered list.
        this.WhenAnyValue(x => x.SearchText, x => x.SortColumn, x => x.SortDescending, x => x.TypeFilter)
            .Subscribe(_ =>
            {
                // Resetting the page first makes a new search or sort start on the first page;
                // PageIndex's own subscription then refills that page.
                PageIndex = 0;
                ApplyFilterAndSort();
            });

        this.WhenAnyValue(x => x.PageIndex)
            .Subscribe(_ => ApplyPage());

        // The Skip keeps construction from clearing export flags before anything has been loaded.
        this.WhenAnyValue(x => x.SelectAllForExport)
            .Skip(1) // ignora o valor inicial
            .Subscribe(select =>
            {
                // Applies to the full list, so rows on other pages and rows hidden by the filter
                // are selected or cleared too.
                foreach (var material in _materialsFull)
                    material.IsSelectedForExport = select;
                // Rebuilds the current page so rows already on screen show the new checkbox state.
                ApplyFilterAndSort();
            });

        // Save requires a non-blank name and no other material with the same name, spec and type
        // (case-insensitive, trimmed).
        var canSave = this.WhenAnyValue(x => x.EditName, x => x.EditSpec, x => x.EditType)
            .Select(t => !string.IsNullOrWhiteSpace(t.Item1) && !IsDuplicate(t.Item1, t.Item2, t.Item3));
        // Uses the same test as canSave, so the warning is visible exactly when a non-blank name
        // is blocked as a duplicate.
        _editDuplicateWarning = this.WhenAnyValue(x => x.EditName, x => x.EditSpec, x => x.EditType)
            .Select(t => string.IsNullOrWhiteSpace(t.Item1) == false && IsDuplicate(t.Item1, t.Item2, t.Item3)
                ? "Já existe um material com esse objetivo, nome e especificação." : "")
            .ToProperty(this, vm => vm.EditDuplicateWarning);

        AddCommand = ReactiveCommand.Create(StartAdd);
        EditCommand = ReactiveCommand.Create<Material>(StartEdit);
        DuplicateCommand = ReactiveCommand.Create<Material>(DoDuplicate);
        DeleteCommand = ReactiveCommand.CreateFromTask<Material>(DoDeleteAsync);
        // DoSave repeats the duplicate check, so a save that bypasses the gate still cannot create
        // a duplicate.
        SaveEditCommand = ReactiveCommand.Create(DoSave, canSave);
        CancelEditCommand = ReactiveCommand.Create(() => { IsEditing = false; });

        // Example: 23 materials give 3 pages, so Next is enabled on indices 0 and 1 and disabled
        // on 2.
        var canNextPage = this.WhenAnyValue(x => x.PageIndex, x => x.TotalPages).Select(t => t.Item1 < t.Item2 - 1);
        var canPrevPage = this.WhenAnyValue(x => x.PageIndex).Select(p => p > 0);
        NextPageCommand = ReactiveCommand.Create(() => { PageIndex++; }, canNextPage);
        PrevPageCommand = ReactiveCommand.Create(() => { PageIndex--; }, canPrevPage);
        // Shows the page number one-based, for example "Página 1 de 3" for PageIndex 0.
        _pageLabel = this.WhenAnyValue(x => x.PageIndex, x => x.TotalPages)
            .Select(t => $"Página {t.Item1 + 1} de {t.Item2}")
            .ToProperty(this, vm => vm.PageLabel);
        SortCommand = ReactiveCommand.Create<MaterialSortColumn>(DoSort);
        ImportCommand = ReactiveCommand.CreateFromTask(ImportMaterialsAsync);
        ExportCommand = ReactiveCommand.CreateFromTask(ExportMaterialsAsync);
        // Does not change any state here; the host decides what to do with the chosen material.
        SelectCommand = ReactiveCommand.Create<Material>(m => MaterialSelected?.Invoke(m));
        RestoreDefaultCommand = ReactiveCommand.CreateFromTask<Material>(DoRestoreDefaultAsync);
        RestoreFactoryDefaultsCommand = ReactiveCommand.CreateFromTask(RestoreFactoryDefaultsAsync);
        ToggleSvgTestConfigCommand = ReactiveCommand.Create(() => { IsConfiguringSvgTest = !IsConfiguringSvgTest; });
        GenerateSvgTestCommand = ReactiveCommand.Create(GenerateSvgTest);
        RotateTypeFilterCommand = ReactiveCommand.Create(RotateTypeFilter);
        RotateTestModeCommand = ReactiveCommand.Create(RotateTestMode);

        // ------------------------------------------------------------
        // Ordenação
        // ------------------------------------------------------------
        var sortState = this.WhenAnyValue(x => x.SortColumn, x => x.SortDescending);
        // Each column header gets its own icon property derived from the shared sort state, so one
        // header change updates all six icons.
        _typeSortIcon = sortState.Select(t => SortIcon(t.Item1, t.Item2, MaterialSortColumn.Type)).ToProperty(this, vm => vm.TypeSortIcon);
        _nameSortIcon = sortState.Select(t => SortIcon(t.Item1, t.Item2, MaterialSortColumn.Name)).ToProperty(this, vm => vm.NameSortIcon);
        _specSortIcon = sortState.Select(t => SortIcon(t.Item1, t.Item2, MaterialSortColumn.Spec)).ToProperty(this, vm => vm.SpecSortIcon);
        _velocitySortIcon = sortState.Select(t => SortIcon(t.Item1, t.Item2, MaterialSortColumn.Velocity)).ToProperty(this, vm => vm.VelocitySortIcon);
        _powerSortIcon = sortState.Select(t => SortIcon(t.Item1, t.Item2, MaterialSortColumn.Power)).ToProperty(this, vm => vm.PowerSortIcon);
        _passesSortIcon = sortState.Select(t => SortIcon(t.Item1, t.Item2, MaterialSortColumn.Passes)).ToProperty(this, vm => vm.PassesSortIcon);

        // ------------------------------------------------------------
        // Filtro e teste
        // ------------------------------------------------------------
        _typeFilterLabel = this.WhenAnyValue(x => x.TypeFilter)
            .Select(t => t == GcodeMode.None ? "Todos os tipos" : t.GetDescription())
            .ToProperty(this, vm => vm.TypeFilterLabel);

        // ApplyQPulseTestMode sets IsQPulseTest before PowerStart and PowerEnd, so the
        // recomputation triggered by those writes already uses the pulse wording.
        _legendPreviewText = this.WhenAnyValue(x => x.PowerStart, x => x.PowerEnd, x => x.SpeedStart, x => x.SpeedEnd)
            .Select(_ => FormatLegendPreview())
            .ToProperty(this, vm => vm.LegendPreviewText);
        _testModeLabel = this.WhenAnyValue(x => x.TestMode)
            .Select(t => t.GetDescription())
            .ToProperty(this, vm => vm.TestModeLabel);
    }

    /// <summary>Resumo da potência (ou pulso, no modo QPulse) e velocidade média do teste atual.</summary>
    private string FormatLegendPreview()
    {
        // Example: power 20 to 100 gives 60 and speed 30 to 80 gives 55; the speed average goes
        // through Math.Round, so a half value rounds to the even neighbour.
        var power = (PowerStart + PowerEnd) / 2f;
        int speed = (int)Math.Round((SpeedStart + SpeedEnd) / 2.0);
        return IsQPulseTest
            ? $"Pulso médio: {power:0.#} µs  ·  Vel. média: {speed}{SpeedUnit}"
            : $"Pot. média: {power:0.#}%  ·  Vel. média: {speed}{SpeedUnit}";
    }

    /// <summary>
    /// Alterna o modo do teste para/de varrer pulso (QPulse), ajustando os rótulos das colunas
    /// e o intervalo padrão da variável extra.
    /// </summary>
    private void ApplyQPulseTestMode(bool qPulse)
    {
        // Returning early keeps ranges the user edited when switching between two models with the
        // same mode.
        if (qPulse == IsQPulseTest) return;
        IsQPulseTest = qPulse;
        RowStepsLabel = qPulse ? "LINHAS | PUL." : "LINHAS | POT.";
        RowMinLabel = qPulse ? "PULSO MÍN. (µs)" : "POT. MÍNIMA (%)";
        RowMaxLabel = qPulse ? "PULSO MÁX. (µs)" : "POT. MÁXIMA (%)";
        RowUnit = qPulse ? "µs" : "%";
        // Caps the minimum field at 50 µs for pulse or 100% for power.
        RowMaximum = qPulse ? 50m : 100m;
        LegendRowLabel = qPulse ? "Pulso" : "Potência";
        // Each switch resets the range to the mode's default: 1 to 30 µs for pulse or 20 to 100%
        // for power.
        PowerStart = qPulse ? 1 : 20;
        PowerEnd = qPulse ? 30 : 100;
    }

    /// <summary>
    /// Alterna os rótulos da coluna de potência da listagem (QPulse) e propaga a mesma mudança
    /// para o diálogo de importação, que compartilha o `UsesQPulse`.
    /// </summary>
    private void ApplyQPulseColumn(bool qPulse)
    {
        // Unlike ApplyQPulseTestMode there is no early return, so headers and the import dialog
        // are reassigned on every model change.
        UsesQPulse = qPulse;
        PowerColumnHeader = qPulse ? "PULSO (µs)" : "POTÊNCIA (%)";
        PowerColumnHeaderShort = qPulse ? "PUL. (µs)" : "POT. (%)";
        ImportDialog.UsesQPulse = qPulse;
    }

    /// <summary>Ícone de ordenação exibido no título de uma coluna: seta pra cima/baixo, ou neutro.</summary>
    private static IconPacks.Avalonia.Lucide.PackIconLucideKind SortIcon(
        MaterialSortColumn? active, bool descending, MaterialSortColumn column)
    {
        // Columns other than the active one show the neutral two-way arrow.
        if (active != column) return IconPacks.Avalonia.Lucide.PackIconLucideKind.ArrowUpDown;
        return descending
            ? IconPacks.Avalonia.Lucide.PackIconLucideKind.ArrowDown
            : IconPacks.Avalonia.Lucide.PackIconLucideKind.ArrowUp;
    }

    /// <summary>Troca o modelo selecionado, se ele estiver entre os modelos disponíveis.</summary>
    public void SelectModel(MachineModel model)
    {
        // DueFlow2ProSS is not in the selector list, so it is shown with DueFlow2Pro's materials.
        if (model == MachineModel.DueFlow2ProSS)
            model = MachineModel.DueFlow2Pro;

        // A model missing from the list gives -1 and leaves the current selection unchanged.
        var index = _availableModels.IndexOf(model);
        if (index >= 0)
            SelectedModelIndex = index;
    }

    // ----------------------------------------------------------------
    // Carregamento / filtro / paginação
    // ----------------------------------------------------------------
    private void LoadFromManager()
    {
        // With no models for this machine type there is nothing to index, so the list stays as it
        // is.
        if (_availableModels.Count == 0) return;
        var model = SelectedModel;

        // Takes a copy of the manager's list so later filtering and sorting work on this snapshot.
        _materialsFull = _manager.GetMaterials(model).ToList();
        // A reload closes the edit panel, clears select-all and returns to the first page, so
        // after any change the user sees page 1 of the new list.
        IsEditing = false;
        SelectAllForExport = false;
        PageIndex = 0;
        ApplyFilterAndSort();
    }

    /// <summary>
    /// Recomputes the filtered list, the empty flags and the page count, then refills the visible
    /// page.
    /// </summary>
    private void ApplyFilterAndSort()
    {
        _filteredSorted = FilterAndSort(_materialsFull).ToList();
        IsEmpty = _materialsFull.Count == 0;
        HasNoResults = _materialsFull.Count > 0 && _filteredSorted.Count == 0;
        // Example: 0 items give 1 page, 10 give 1, and 21 give 3.
        TotalPages = Math.Max(1, (int)Math.Ceiling(_filteredSorted.Count / (double)PageSize));
        // Example: deleting the only item on page 3 of 3 leaves 2 pages, so PageIndex drops from 2
        // to 1.
        if (PageIndex > TotalPages - 1) PageIndex = TotalPages - 1;
        ApplyPage();
    }

    /// <summary>
    /// Example: PageIndex 2 shows items 20 to 29 of the filtered list, or fewer on the last page.
    /// </summary>
    private void ApplyPage()
    {
        Materials.Clear();
        foreach (var m in _filteredSorted.Skip(PageIndex * PageSize).Take(PageSize))
            Materials.Add(m);
    }

    private IEnumerable<Material> FilterAndSort(IEnumerable<Material> source)
    {
        var result = source;

        // Materials store their type as text, so the filter compares it with the enum's
        // description string.
        if (TypeFilter != GcodeMode.None)
        {
            var typeText = TypeFilter.GetDescription();
            result = result.Where(m => m.Type == typeText);
        }

        // The trimmed term matches name, type or spec as a substring, ignoring case; a blank term
        // skips the search.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var term = SearchText.Trim();
            result = result.Where(m => m.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                                       || m.Type.Contains(term, StringComparison.OrdinalIgnoreCase)
                                       || m.Spec.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        if (SortColumn is { } column)
        {
            // The Power column sorts by pulse instead of power when the listing is in QPulse mode;
            // any unexpected column falls back to the name.
            Func<Material, IComparable> keySelector = column switch
            {
                MaterialSortColumn.Type     => m => m.Type,
                MaterialSortColumn.Name     => m => m.Name,
                MaterialSortColumn.Spec     => m => m.Spec,
                MaterialSortColumn.Velocity => m => m.Velocity,
                MaterialSortColumn.Power    => m => UsesQPulse ? m.QPulseUs : m.Power,
                MaterialSortColumn.Passes   => m => m.Passes,
                _ => m => m.Name
            };
            // LINQ OrderBy is stable, so materials with equal keys keep the manager's order.
            result = SortDescending ? result.OrderByDescending(keySelector) : result.OrderBy(keySelector);
        }

        return result;
    }

    /// <summary>
    /// Clicking the active column flips the direction; clicking another column selects it in
    /// ascending order.
    /// </summary>
    private void DoSort(MaterialSortColumn column)
    {
        if (SortColumn == column)
            SortDescending = !SortDescending;
        else
        {
            SortColumn = column;
            SortDescending = false;
        }
    }

    /// <summary>Avança o filtro pelo ciclo (sem filtro) -> Corte -> Preenchimento -> Contorno -> Corte.</summary>
    private void RotateTypeFilter()
    {
        // Uses the shared transition table; the first call moves from no filter to Corte.
        if (TypeFilterTransitions.TryGetValue(TypeFilter, out var nextType))
            TypeFilter = nextType;
    }

    // ----------------------------------------------------------------
    // Edição
    // ----------------------------------------------------------------
    private void StartAdd()
    {
        // A null id marks this as an add, so DoSave calls Add and the duplicate check compares
        // against every material.
        _editingId = null;
        EditTitle = "Novo material";
        EditName = "";
        EditSpec = "";
        EditType = nameof(GcodeMode.Preenchimento);
        // The default speed depends on the unit: 800 for mm/s machines, 50 for percent machines.
        EditVelocity = SpeedUnit == "mm/s" ? 800 : 50;
        EditPower = 50;
        EditQPulseUs = 5;
        EditPasses = 1;
        IsEditing = true;
    }

    /// <summary>
    /// Copies the material's values into the edit fields; the material itself is untouched until
    /// DoSave sends a new object to Update.
    /// </summary>
    private void StartEdit(Material m)
    {
        _editingId = m.Id;
        EditTitle = "Editar material";
        EditName = m.Name;
        EditSpec = m.Spec;
        EditType = m.Type;
        EditVelocity = m.Velocity;
        EditPower = m.Power;
        EditQPulseUs = m.QPulseUs;
        EditPasses = m.Passes;
        IsEditing = true;
    }

    private async Task DoDeleteAsync(Material m)
    {
        // The spec appears in the label only when it is not blank.
        var label = string.IsNullOrWhiteSpace(m.Spec) ? m.Name : $"{m.Name} ({m.Spec})";
        DeleteDialog.Message = $"Excluir \"{label}\" - {m.Type}? Esta ação não pode ser desfeita.";
        // Any answer other than Sim, including closing the dialog, cancels the deletion.
        var result = await DeleteDialog.OpenAsync();
        if (result != PopupDialogResult.Sim) return;

        _manager.Delete(SelectedModel, m.Id);
        // Reloading after the manager call rebuilds all lists and clamps the page if it became
        // empty.
        LoadFromManager();
        ToastRequested?.Invoke($"Material \"{label}\" excluído.");
    }

    /// <summary>
    /// Gera o nome da cópia de um material: remove qualquer sufixo numérico " (n)" já presente e
    /// usa o primeiro número, a partir de 2, cujo nome resultante ainda não exista com a mesma
    /// identidade (nome, spec, tipo). Internal para teste direto.
    /// </summary>
    internal static string BuildCopyName(string name, string spec, string type, IEnumerable<Material> existing)
    {
        // A null name is treated as empty, so the first copy is then " (2)" trimmed of nothing but
        // the base.
        var baseName = CopySuffixRegex.Replace((name ?? "").Trim(), "");
        var list = existing.ToList();

        // The loop always ends because the existing list is finite; it returns the first free
        // number starting from 2.
        for (int n = 2; ; n++)
        {
            var candidate = $"{baseName} ({n})";
            // Example: copying "Acrílico (2)" when "Acrílico (2)" already exists with the same
            // spec and type strips it to "Acrílico", skips (2) and returns "Acrílico (3)".
            if (!list.Any(m => SameIdentity(m, candidate, spec, type)))
                return candidate;
        }
    }

    /// <summary>
    /// The copy gets the source values and a numbered name; IsEdited and the export flag are not
    /// carried over.
    /// </summary>
    private void DoDuplicate(Material m)
    {
        var newMaterial = new Material
        {
            Name = BuildCopyName(m.Name, m.Spec, m.Type, _materialsFull),
            Spec = m.Spec,
            Type = m.Type,
            Velocity = m.Velocity,
            Power = m.Power,
            QPulseUs = m.QPulseUs,
            Passes = m.Passes
        };

        // The copy is stored for the currently selected model, the same one whose list was checked
        // for a free name.
        _manager.Add(SelectedModel, newMaterial);
        LoadFromManager();
        ToastRequested?.Invoke($"Material duplicado como \"{newMaterial.Name}\".");
    }

    private async Task DoRestoreDefaultAsync(Material m)
    {
        // Materials that were never edited are ignored with no dialog.
        if (!m.IsEdited) return;

        RestoreDefaultDialog.Message = $"Restaurar os valores padrão de \"{m.Name}\"? As edições atuais serão perdidas.";
        var result = await RestoreDefaultDialog.OpenAsync();
        if (result != PopupDialogResult.Sim) return;

        // The manager resets the stored material; the reload makes the table show the restored
        // values.
        _manager.RestoreDefault(SelectedModel, m.Id);
        LoadFromManager();
    }

    /// <summary>Compara identidade ignorando maiúsculas/minúsculas. Internal para teste direto.</summary>
    internal static bool SameIdentity(Material m, string name, string spec, string type) =>
        string.Equals((m.Name ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals((m.Spec ?? "").Trim(), (spec ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals((m.Type ?? "").Trim(), (type ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When adding, `_editingId` is null and every material Id differs from it, so all materials
    /// are compared.
    /// </summary>
    private bool IsDuplicate(string name, string spec, string type) =>
        _materialsFull.Any(m => m.Id != _editingId && SameIdentity(m, name, spec, type));

    private void DoSave()
    {
        // Repeats the check that gates SaveEditCommand.
        if (IsDuplicate(EditName, EditSpec, EditType)) return;

        // Name and spec are trimmed before storing; the type comes from the edit field as is.
        var material = new Material
        {
            Name = EditName.Trim(),
            Spec = EditSpec.Trim(),
            Type = EditType,
            Velocity = EditVelocity,
            Power = EditPower,
            QPulseUs = EditQPulseUs,
            Passes = EditPasses
        };

        // A non-null id means the panel was opened by StartEdit, so the stored material is updated
        // instead of a new one added.
        if (_editingId is {} id)
            _manager.Update(SelectedModel, id, material);
        else
            _manager.Add(SelectedModel, material);

        IsEditing = false;
        // Reloading also closes the panel, but IsEditing is cleared first so the panel closes even
        // if the reload returns early.
        LoadFromManager();
    }

    // ----------------------------------------------------------------
    // Teste SVG
    // ----------------------------------------------------------------
    private void GenerateSvgTest()
    {
        // The factory receives every test setting, including whether the extra variable is pulse
        // or power, and returns the path of the file it created.
        var filePath = GridTestSvgDocumentFactory.CreateFile(_machineType,
            SquareSizeMm, SquareGapMm,
            PowerSteps, SpeedSteps,
            PowerStart, PowerEnd, SpeedStart, SpeedEnd,
            EnableLegend, LegendFontSizeMm,
            TestMode, TestResolution, LineSpacingMm, TestPasses,
            LegendPower, LegendSpeed, IsQPulseTest);

        IsConfiguringSvgTest = false;
        // The path goes to the host to open; nothing here reads the file back.
        OpenSvgTestRequested?.Invoke(filePath);
    }

    // ----------------------------------------------------------------
    // Importar / exportar JSON
    // ----------------------------------------------------------------
    private async Task ImportMaterialsAsync()
    {
        var file = await _fileDialogService.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar materiais",
            AllowMultiple = false,
            FileTypeFilter = [MaterialsFileType]
        });
        // A null file means the picker was cancelled, so nothing happens.
        if (file is null) return;

        List<Material>? imported;
        try
        {
            // Only JsonException is caught; errors from opening or reading the stream are not
            // handled here.
            await using var stream = await file.OpenReadAsync();
            imported = await JsonSerializer.DeserializeAsync<List<Material>>(stream);
        }
        catch (JsonException)
        {
            // Unreadable JSON falls through to the same warning as a file whose content is the
            // JSON literal null.
            imported = null;
        }

        if (imported is null)
        {
            WarningToastRequested?.Invoke("Falha ao importar materiais: arquivo JSON inválido.");
            return;
        }

        // Entries without a name are dropped; if none remain the import stops with a warning.
        var valid = imported.Where(m => !string.IsNullOrWhiteSpace(m.Name)).ToList();
        if (valid.Count == 0)
        {
            WarningToastRequested?.Invoke("Nenhum material válido encontrado no arquivo.");
            return;
        }

        // The dialog lets the user pick a subset and choose whether to replace existing materials.
        var selection = await ImportDialog.OpenAsync(valid,
            "Importar materiais",
            "Selecione os materiais que deseja trazer para a biblioteca.",
            "Importar");
        // A null or empty selection is treated as a cancel.
        if (selection is null || selection.Materials.Count == 0) return;

        // The last argument is false here, while the factory restore passes true; the counts
        // returned drive the toast text.
        var (added, replaced) = _manager.Import(SelectedModel, selection.Materials, selection.ReplaceExisting, false);
        LoadFromManager();
        // The replaced count appears in the message only when it is above zero.
        var msg = replaced > 0
            ? $"{added} material(is) importado(s), {replaced} substituído(s)."
            : $"{added} material(is) importado(s).";
        ToastRequested?.Invoke(msg);
    }

    private async Task RestoreFactoryDefaultsAsync()
    {
        // Factory defaults come from the manager for the selected model; an empty set stops with a
        // warning.
        var defaults = _manager.GetFactoryDefaults(SelectedModel);
        if (defaults.Count == 0) { WarningToastRequested?.Invoke("Não há materiais padrão para este modelo."); return; }

        var selection = await ImportDialog.OpenAsync(defaults,
            "Restaurar padrão", "Selecione os materiais padrão da Fabrivo que deseja restaurar.", "Restaurar");
        if (selection is null || selection.Materials.Count == 0) return;

        // Same import path as the JSON file but with the last argument set to true.
        var (added, replaced) = _manager.Import(SelectedModel, selection.Materials, selection.ReplaceExisting, true);
        LoadFromManager();
        var msg = replaced > 0
            ? $"{added} material(is) restaurado(s) como novo(s), {replaced} substituído(s)."
            : $"{added} material(is) restaurado(s).";
        ToastRequested?.Invoke(msg);
    }

    private async Task ExportMaterialsAsync()
    {
        // Export uses the full list, so selected materials on other pages or hidden by the filter
        // are included.
        var selected = _materialsFull.Where(m => m.IsSelectedForExport).ToList();
        if (selected.Count == 0) { WarningToastRequested?.Invoke("Selecione ao menos um material para exportar."); return; }

        // The suggested file name uses the model's enum name, and a null file means the save was
        // cancelled.
        var file = await _fileDialogService.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exportar materiais",
            DefaultExtension = "json",
            SuggestedFileName = $"materiais-{SelectedModel}.json",
            ShowOverwritePrompt = true,
            FileTypeChoices = [MaterialsFileType]
        });
        if (file is null) return;

        // The projection leaves out Id, IsEdited and the export flag; the property names match
        // Material, so ImportMaterialsAsync can read the file back.
        var materialsToExport = selected.Select(m => new
        {
            m.Name,
            m.Spec,
            m.Type,
            m.Velocity,
            m.Power,
            m.QPulseUs,
            m.Passes
        });

        var json = JsonSerializer.Serialize(materialsToExport, new JsonSerializerOptions { WriteIndented = true });
        await using var stream = await file.OpenWriteAsync();
        // Declared after the stream, so the writer is disposed and flushed first, before the
        // stream is closed.
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(json);

        // The toast is raised only after the write completes.
        ToastRequested?.Invoke("Materiais exportados com sucesso.");
    }
}
