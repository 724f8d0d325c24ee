/*
 * Keeps one selected SVG document in sync across the file list, the file dropdown, the layer
 * manager and the workspace editor of the galvo page, all of which share the open-document list of
 * the UserSvgFiles singleton. A selection change from the dropdown or the list is written to
 * SelectedSvg, and that property's subscription pushes the document back into every component and
 * recomputes the preview size in millimetres. Commands create, open, save, close, rename and clear
 * documents, and they pass the selection on for G-code generation. Closing a document also makes
 * the layer manager and the G-code view model forget it. A change to the galvo work area size
 * refits every open document.
 */
using Avalonia.Collections;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using Svg;
using DorleLix.Modules.Galvo.Pages.Gcode;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.FileDropdown;
using DorleLix.Modules.Shared.Components.SvgFileList;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.FileTransformation;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Projects;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.ViewModels;

namespace DorleLix.Modules.Galvo.Pages.Svg;

public class SvgViewModel : ViewModelBase
{
    /// <summary>
    /// Read live from the GalvoWorkArea singleton on every access, so UpdateSvgPreviewSize centres
    /// the canvas with the current work area size instead of a cached one.
    /// </summary>
    private static double PreviewCanvasWidthMm => global::DorleLix.Modules.Shared.Features.Svg.GalvoWorkArea.Instance.WidthMm;
    private static double PreviewCanvasHeightMm => global::DorleLix.Modules.Shared.Features.Svg.GalvoWorkArea.Instance.HeightMm;
    public global::DorleLix.Modules.Shared.Features.Svg.GalvoWorkArea WorkArea => global::DorleLix.Modules.Shared.Features.Svg.GalvoWorkArea.Instance;
    /// <summary>
    /// Backs ShowRecraftWorkspaceButton, which is combined from two plugin flags in the
    /// constructor.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _showRecraftWorkspaceButton;
    public ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> OpenRecraftPluginCommand { get; }
    /// <summary>
    /// Backing field for SelectedSvg. Its setter raises a change notification on every assignment,
    /// without comparing the new value with the old one.
    /// </summary>
    private global::DorleLix.Modules.Shared.Features.Svg.SvgModuleFacade _selectedSvg;
    /// <summary>
    /// Backs FileSaved. Because the value is derived from SelectedSvg, it is re-read only when the
    /// selection changes, not when the document's saved flag changes later.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _fileSaved;
    private readonly ISvgFileDialogService _svgFileDialogService;
    private readonly ProjectImportService _projectImport;
    [ReactiveUI.Fody.Helpers.Reactive]
    public CameraExecutionSettingsViewModel CameraExecutionSettings { get; set; }
    /// <summary>
    /// Preview extents and offsets in millimetres are written only by UpdateSvgPreviewSize. They
    /// fall back to 1 × 1 with zero offsets when no document is loaded.
    /// </summary>
    [ReactiveUI.Fody.Helpers.Reactive] public double SvgPreviewWidthMm { get; private set; }
    [ReactiveUI.Fody.Helpers.Reactive] public double SvgPreviewHeightMm { get; private set; }
    [ReactiveUI.Fody.Helpers.Reactive] public double SvgPreviewOffsetXMm { get; private set; }
    [ReactiveUI.Fody.Helpers.Reactive] public double SvgPreviewOffsetYMm { get; private set; }
    [ReactiveUI.Fody.Helpers.Reactive] public double SvgCanvasOffsetX { get; private set; }
    [ReactiveUI.Fody.Helpers.Reactive] public double SvgCanvasOffsetY { get; private set; }
    [ReactiveUI.Fody.Helpers.Reactive] public GCodeViewModel GCode { get; set; }

    public SvgFileListViewModel FileListViewModel { get; }

    public FileDropdownViewModel FileDropdownViewModel { get; }

    public SvgLayerManagerViewModel LayerManager { get; }

    public SvgWorkspaceEditorViewModel Workspace { get; } 

    public ReactiveCommand<Unit, Unit> NewSvgCommand { get; }

    public ReactiveCommand<Unit, Unit> OpenSvgCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveSvgCommand { get; }

    public ReactiveCommand<global::DorleLix.Modules.Shared.Features.Svg.SvgModuleFacade, Unit> DeleteSvgCommand { get; }

    public ReactiveCommand<string, Unit> RenameSvgCommand { get; }

    public ReactiveCommand<Unit, Unit> ConvertSvgToGcodeCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveChangesCommand { get; }

    public ReactiveCommand<Unit, Unit> CleanListCommand { get; }

    /// <summary>
    /// Static and taken from the singleton, so every instance and every child view model sees the
    /// same list of open documents.
    /// </summary>
    public static Avalonia.Collections.AvaloniaList<global::DorleLix.Modules.Shared.Features.Svg.SvgModuleFacade> SvgFiles =>
        global::DorleLix.Modules.Shared.Features.Svg.UserSvgFiles.Instance.ListaSvgsUsuario;

    public PluginsViewModel Plugins { get; }

    public bool ShowRecraftWorkspaceButton => _showRecraftWorkspaceButton.Value;

    public SvgModuleFacade SelectedSvg
    {
        get => _selectedSvg;
        set
        {
            _selectedSvg = value;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Set by the selection subscription: true whenever SelectedSvg is not null.
    /// </summary>
    [ReactiveUI.Fody.Helpers.Reactive] public bool IsSvgOpen { get; set; }

    public bool FileSaved => _fileSaved.Value;

    public PopupDialogViewModel UnsavedChangesDialog { get; }

    public PopupDialogViewModel ClearAllDialog { get; }

    public PopupDialogViewModel NoObjectSelectedDialog { get; }

    /// <summary>
    /// Order matters in the constructor. LayerManager must exist before Workspace is built from it,
    /// and the commands must exist before the file list and dropdown view models copy their
    /// references.
    /// </summary>
    public SvgViewModel(ISvgFileDialogService svgFileDialogService,
        Func<IFileTransform, CameraExecutionSettingsViewModel> cameraExecFactory,
        ProjectImportService projectImport,
        PluginsViewModel plugins)
    {
        // Start at a non-zero size so the preview has valid dimensions before any document is
        // selected.
        SvgPreviewWidthMm = 1;
        SvgPreviewHeightMm = 1;
        LayerManager = new(null);
        UnsavedChangesDialog = new PopupDialogViewModel
        {
            Title = "Alterações não salvas",
            Icon = PackIconLucideKind.Save,
            Buttons = PopupDialogButtons.Cancelar | PopupDialogButtons.Salvar | PopupDialogButtons.FecharSemSalvar
        };
		ClearAllDialog = new PopupDialogViewModel
		{
			Title = "Limpar lista de SVGs",
			Icon = PackIconLucideKind.CircleQuestionMark,
			Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
		};
		NoObjectSelectedDialog = new PopupDialogViewModel
		{
			Title = "Nenhum objeto selecionado",
			Icon = PackIconLucideKind.MousePointerClick,
			Buttons = PopupDialogButtons.Ok
		};
		_svgFileDialogService = svgFileDialogService;
        _projectImport = projectImport;
        Plugins = plugins;
        Workspace = new(LayerManager);
        // The Recraft button shows only when plugins are enabled and the Recraft plugin asks for
        // its workspace button. WhenAnyValue emits current values at once, so CombineLatest
        // produces a value immediately.
        _showRecraftWorkspaceButton = Plugins
            .WhenAnyValue(x => x.IsPluginsEnabled)
            .CombineLatest(Plugins.Recraft.WhenAnyValue(x => x.ShowWorkspaceButton),
                (isInternal, show) => isInternal && show)
            .ToProperty(this, x => x.ShowRecraftWorkspaceButton);
        OpenRecraftPluginCommand = ReactiveUI.ReactiveCommand.Create(Plugins.Recraft.Open);
        // A plugin's request to insert generated output is imported into the workspace through
        // InsertPluginGeneration.
        Plugins.InsertIntoDocumentRequested += InsertPluginGeneration;
        // Gives the workspace callbacks it cannot build itself: blank galvo documents, the file
        // pickers and the shared busy-status reporter.
        Workspace.BlankDocumentProvider = CreateBlankDocument;
        Workspace.SvgImportFilePicker = () => _svgFileDialogService.OpenDrawingFileAsync();
        Workspace.ImageFilePicker = () => _svgFileDialogService.OpenImageFileAsync();
        Workspace.BusyReporter = _projectImport.SetStatus;
        // External clipboard access is wired only on Windows. On other platforms these providers
        // stay unset.
        if (OperatingSystem.IsWindows())
        {
            LayerManager.ClipboardSequenceNumberProvider = SystemClipboardReader.SequenceNumber;
            LayerManager.ExternalClipboardHasContentProvider = SystemClipboardReader.HasPasteableContent;
            Workspace.ExternalClipboardReader = SystemClipboardReader.TryRead;
        }
        CameraExecutionSettings = cameraExecFactory(new SvgTransformService());
        
        // Save opens the save dialog and writes to disk. SaveChangesCommand below passes false, so
        // it stops after the formatter's own save.
        SaveSvgCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () => { await SaveSvg(SelectedSvg); });
        NewSvgCommand = ReactiveUI.ReactiveCommand.Create(() => { CreateBlankDocument(); });
        OpenSvgCommand = ReactiveUI.ReactiveCommand.CreateFromTask(OpenSvg);
        DeleteSvgCommand = ReactiveUI.ReactiveCommand.CreateFromTask<global::DorleLix.Modules.Shared.Features.Svg.SvgModuleFacade>(DeleteSvg);
        RenameSvgCommand = ReactiveUI.ReactiveCommand.Create<string>(RenameSelectedSvg);
        ConvertSvgToGcodeCommand = ReactiveUI.ReactiveCommand.Create(ConvertSvgToGcode);
        SaveChangesCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () => { await SaveSvg(SelectedSvg, false); });
        CleanListCommand = ReactiveUI.ReactiveCommand.Create(CleanList);
        // Any preview refresh from the layer manager recomputes the preview size for the current
        // selection.
        LayerManager.PreviewRefreshed += () => UpdateSvgPreviewSize(SelectedSvg);

        FileListViewModel = new()
        {
            SvgFiles = SvgFiles,
            OpenSvgCommand = OpenSvgCommand,
            SaveSvgCommand = SaveSvgCommand,
            DeleteSvgCommand = DeleteSvgCommand,
            ConvertSvgToGcodeCommand = ConvertSvgToGcodeCommand,
            CleanListCommand = CleanListCommand
        };
        
        FileDropdownViewModel = new()
        {
            Files = SvgFiles,
            RemoveSelectedCommand = DeleteSvgCommand,
            RenameSelectedCommand = RenameSvgCommand
        };

        // Dropdown selections are passed on as they are, null included, so clearing the dropdown
        // deselects the document.
        this.WhenAnyValue(x => x.FileDropdownViewModel.SelectedFile)
            .Subscribe(svg => SelectedSvg = svg);

        // Null selections from the file list are ignored, so clearing the list's selection does
        // not close the view of the current document.
        this.WhenAnyValue(x => x.FileListViewModel.SelectedSvg)
            .Where(svg => svg is not null)
            .Subscribe(svg => SelectedSvg = svg);

        // Fans the selection out to every component, updates IsSvgOpen, rechecks fonts and resizes
        // the preview. The sequence is the same for null, which resets the preview to its 1 × 1
        // fallback.
        this.WhenAnyValue(x => x.SelectedSvg)
            .Subscribe(svg =>
            {
                FileDropdownViewModel.SelectedFile = svg;
                FileDropdownViewModel.CurrentlyOpenFile = svg;
                FileListViewModel.SelectedSvg = svg;
                IsSvgOpen = svg != null;
                LayerManager.SelectedSvg = svg;
                Workspace.CheckFontAvailability();
                UpdateSvgPreviewSize(svg);
            });


        
        this.WhenAnyValue(x => x.SelectedSvg)
            .Select(svg => svg?.Formatter?.IsSaved == true)
            .ToProperty(this, x => x.FileSaved, out _fileSaved);
        

        // Quando as medidas da área do galvo (mm) mudam, refaz o encaixe dos SVGs
        // já abertos. O skip descarta o valor inicial.
        WorkArea.WhenAnyValue(x => x.WidthMm, x => x.HeightMm)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(400), RxApp.MainThreadScheduler)
            .Subscribe(_ => RefitOpenSvgs());
    }

    /// <summary>
    /// Snapshots the list with ToList before refitting each document to the galvo area. It then
    /// rebuilds the layers and asks the layer manager to announce a preview refresh.
    /// </summary>
    private void RefitOpenSvgs()
    {
        foreach (var svg in SvgFiles.ToList())
            svg.RefitCanvasArea(MachineType.Galvo);
        LayerManager.RebuildLayers();
        LayerManager.NotifyPreviewRefreshed();
    }

    /// <summary>
    /// Does nothing on an empty list. Any dialog result other than Sim, including closing the
    /// dialog, cancels the operation.
    /// </summary>
    private async void CleanList()
    {
		// Se a lista já está vazia, não tenta prosseguir
		if (SvgFiles == null || SvgFiles.Count == 0)
		{
			return;
		}

		// A pergunta deve refletir o que o botão faz: fecha todos os SVGs
		ClearAllDialog.Message =
			"Todos os projetos serão descarregados e quaisquer modificações realizadas no programa serão perdidas." +
			"\r\n\r\nTem certeza que deseja prosseguir?"
			;
		if (await ClearAllDialog.OpenAsync() != PopupDialogResult.Sim)
		{
			return;
		}

		// Fecha todos e descarta o histórico de cada um.
		foreach (var closed in await UserSvgFiles.Instance.UnloadAllSvgFiles())
		{
			LayerManager.ForgetHistory(closed);
			GCode?.ForgetClosedSvg(closed);
		}
    }

    /// <summary>
    /// Unloads the document first, then drops its undo history and any G-code state kept for it.
    /// </summary>
    private async Task CloseSvg(SvgModuleFacade facade)
    {
        await UserSvgFiles.Instance.UnloadSvgFile(facade);
        LayerManager.ForgetHistory(facade);
        GCode?.ForgetClosedSvg(facade);
    }

    /// <summary>
    /// Persiste o estado de todos os projetos abertos antes de o programa
    /// encerrar.
    /// </summary>
    public Task FlushForShutdownAsync()
    {
        // Confirma a edição de texto em andamento antes do flush.
        Workspace.CommitTextContentEdit();
        // Alterações de parâmetro de camada pendentes são gravadas antes do flush.
        LayerManager.FlushPendingLayerParameterChanges();
        // Pending text and layer-parameter edits are committed above, so the flush saves them too.
        return UserSvgFiles.Instance.FlushAllAsync();
    }
    /// <summary>
    /// Returns false for a null document or when the formatter's save fails. With shouldSaveInDisk
    /// false it returns true after the in-memory save; otherwise the result of the save dialog,
    /// called with the document name and the formatter's XML, decides.
    /// </summary>
    private async Task<bool> SaveSvg(SvgModuleFacade svgSelecionado, bool shouldSaveInDisk = true)
    {
        if (svgSelecionado == null)
        {
            return false;
        }

        if (!svgSelecionado.Formatter.SaveFile())
        {
            return false;
        }
        if (!shouldSaveInDisk)
        {
            return true;
        }
        
        return await _svgFileDialogService.SaveSvgFileAsync(svgSelecionado.Name, svgSelecionado.Formatter.GetXml());
    }

    /// <summary>
    /// A true result means the caller may go on closing. The dialog is shown every time, without
    /// checking FileSaved.
    /// </summary>
    public async Task<bool> AskToSaveProject(SvgModuleFacade svgSelecionado)
    {
        if (svgSelecionado == null)
        {
            return false;
        }

        UnsavedChangesDialog.Message = $"O projeto \"{svgSelecionado.Name}\" pode ter alterações que ainda não foram salvas no arquivo original. Se continuar sem salvar, elas serão perdidas.";
        var result = await UnsavedChangesDialog.OpenAsync();

        // Salvar goes on only if the save succeeds, FecharSemSalvar goes on without saving, and
        // Cancelar or a dismissed dialog stops the close.
        return result switch
        {
            PopupDialogResult.Salvar => await SaveSvg(svgSelecionado),
            PopupDialogResult.FecharSemSalvar => true,
            _ => false
        };
    }


    /// <summary>
    /// Does nothing without a selected document. Otherwise it records which elements to generate
    /// and raises the file list's G-code request.
    /// </summary>
    private void ConvertSvgToGcode()
    {
        if (SelectedSvg == null)
        {
            return;
        }

		var geracao = Shared.Utils.Globals.GCodeSettingsOf(MachineType.Galvo);
		var geracaoSomenteSelecionados = geracao.GerarSomenteObjetosSelecionados;
		// In selected-objects-only mode, an empty canvas selection shows a dialog and generation
		// stops.
		if (geracaoSomenteSelecionados && LayerManager.SelectedObjects.Count == 0)
		{
			NoObjectSelectedDialog.Message = "Selecione pelo menos um objeto no canvas para gerar o Trabalho.";
			NoObjectSelectedDialog.Open();
			return;
		}

		// Sobe cada seleção ao elemento raiz (top-level) correspondente.
		SelectedSvg.SelectedElementsForGeneration = geracaoSomenteSelecionados
			? LayerManager.SelectedObjects.Select(TopLevelElementOf).Distinct().ToList()
			: null;
		FileListViewModel.OpenGCodeRequested?.Invoke(SelectedSvg);
    }

    /// <summary>
    /// Walks ParentObject links to the root. For a path inside a group inside another group, it
    /// returns the outer group's element.
    /// </summary>
    private static global::Svg.SvgElement TopLevelElementOf(SvgWorkspaceObject obj)
    {
        var o = obj;
        while (o.ParentObject != null)
            o = o.ParentObject;
        return o.Element;
    }

    /// <summary>
    /// Loads a new blank galvo document and selects it, which runs the selection fan-out. The same
    /// document is returned for the workspace's BlankDocumentProvider.
    /// </summary>
    private SvgModuleFacade CreateBlankDocument()
    {
		// Cria um documento em branco para o galvo e o seleciona
		SelectedSvg = global::DorleLix.Modules.Shared.Features.Svg.UserSvgFiles.Instance.LoadSvgFile(
			global::DorleLix.Modules.Shared.Features.Svg.BlankSvgDocumentFactory.CreateFile(MachineType.Galvo),
			MachineType.Galvo);
		return SelectedSvg;
    }

    /// <summary>
	/// Recebe um pedido de inserção enviado pelo plugin e aplica ao editor.
	/// </summary>
	private async void InsertPluginGeneration(PluginInsertRequest pedido)
    {
        // Whether the import succeeds is reported back through the request's Concluido callback.
        bool sucesso = await Workspace.ImportSvgFromPathAsync(pedido.Caminho);
        pedido.Concluido(sucesso);
    }

    private async Task OpenSvg()
    {
		string filePath = await _svgFileDialogService.OpenDrawingFileAsync();
		// A null path means the picker was cancelled.
		if (filePath is null)
		{
			return;
        }
        // The finally block clears the status text even when preparation returns null or loading
        // throws.
        try
        {
		// PrepareSvgSourceAsync can return null to cancel the open; the status text is set only
		// after it succeeds.
		string sourcePath = await Workspace.PrepareSvgSourceAsync(filePath, true);
		if (sourcePath is null)
		{
			return;
		}
		_projectImport.SetStatus("Abrindo arquivo...");
		SelectedSvg = await UserSvgFiles.Instance.LoadSvgFileAsync(sourcePath, MachineType.Galvo);
        }
        finally
        {
            _projectImport.SetStatus(null);
        }
    }
    /// <summary>
	/// Remove o SVG da lista aberta. Pergunta antes se há alterações não salvas no arquivo original.
	/// </summary>
	private async Task DeleteSvg(SvgModuleFacade facade)
    {
        // Closes only when AskToSaveProject allows it: after a successful save or after choosing
        // to close without saving.
        if (!await AskToSaveProject(facade))
        {
            return;
        }

        await CloseSvg(facade);
    }

	/// <summary>
	/// Renames the dropdown's selected file, not the argument's source. Null selections and blank
	/// or whitespace-only names are ignored.
	/// </summary>
	private void RenameSelectedSvg(string newName)
    {
        var fileToRename = FileDropdownViewModel.SelectedFile;
        if (fileToRename == null || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        fileToRename.SetDisplayName(newName);

        fileToRename.Save();
    }


    /// <summary>
    /// With no document, it resets to the 1 × 1 fallback with zero offsets. Otherwise it sizes the
    /// preview from the document's width and height plus a margin on each side.
    /// </summary>
    private void UpdateSvgPreviewSize(SvgModuleFacade svg)
    {
        if (svg?.Formatter?.SvgDoc == null)
        {
            SvgPreviewWidthMm = 1;
            SvgPreviewHeightMm = 1;
            SvgPreviewOffsetXMm = 0;
            SvgPreviewOffsetYMm = 0;
            SvgCanvasOffsetX = 0;
            SvgCanvasOffsetY = 0;
            return;
        }

        var doc = svg.Formatter.SvgDoc;
        double rawWidthMm = ConvertSvgUnitToMm(doc.Width);
        double rawHeightMm = ConvertSvgUnitToMm(doc.Height);

        // When Width or Height converts to zero or less, it uses the viewBox at 96 units per inch.
        // For example, a viewBox width of 960 gives 960 × 25.4 / 96 = 254 mm.
        if (rawWidthMm <= 0 && doc.ViewBox.Width > 0)
            rawWidthMm = doc.ViewBox.Width * 25.4 / 96.0;
        if (rawHeightMm <= 0 && doc.ViewBox.Height > 0)
            rawHeightMm = doc.ViewBox.Height * 25.4 / 96.0;

        // Clamped to at least 1 mm so the preview never gets a zero or negative size.
        rawWidthMm = Math.Max(1, rawWidthMm);
        rawHeightMm = Math.Max(1, rawHeightMm);

        // Example: a 100 mm wide document with a margin ratio of 0.1 gets 10 mm per side, so the
        // preview is 120 mm wide with a −10 mm X offset.
        double marginXMm = rawWidthMm * svg.PreviewOutsideMarginRatio;
        double marginYMm = rawHeightMm * svg.PreviewOutsideMarginRatio;

        SvgPreviewWidthMm  = rawWidthMm + marginXMm * 2;
        SvgPreviewHeightMm = rawHeightMm  + marginYMm * 2;
        SvgPreviewOffsetXMm = -marginXMm;
        SvgPreviewOffsetYMm = -marginYMm;
        SvgCanvasOffsetX = 0;
        SvgCanvasOffsetY = 0;

        // Puts the document's canvas origin at the centre of the work area. For a 110 × 110 mm
        // area, CanvasOffsetX becomes −55 and CanvasOffsetY becomes 55.
        svg.CanvasOffsetX =  -(PreviewCanvasWidthMm  / 2);
        svg.CanvasOffsetY =   PreviewCanvasHeightMm  / 2;
    }



    /// <summary>
    /// Uses the CSS ratios of 96 pixels, 72 points and 6 picas per inch. Pixel, user and unitless
    /// values all count as pixels, so 100 px is about 26.46 mm. Other unit types, such as
    /// percentages or em, are returned unconverted.
    /// </summary>
    private static double ConvertSvgUnitToMm(SvgUnit unit)
    {
        return unit.Type switch
        {
            SvgUnitType.Millimeter => unit.Value,
            SvgUnitType.Centimeter => unit.Value * 10.0,
            SvgUnitType.Inch => unit.Value * 25.4,
            SvgUnitType.Point => unit.Value * 0.35277777777777775,
            SvgUnitType.Pica => unit.Value * 4.233333333333333,
            SvgUnitType.Pixel => unit.Value * 0.26458333333333334,
            SvgUnitType.User => unit.Value * 0.26458333333333334,
            SvgUnitType.None => unit.Value * 0.26458333333333334,
            _ => unit.Value
        };
    }
}
