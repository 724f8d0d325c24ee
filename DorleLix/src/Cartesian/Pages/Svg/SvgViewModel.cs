/*
 * Runs the Cartesian SVG page. It links one shared list of loaded SVG documents to a file list, a
 * file dropdown, a layer manager and a workspace editor, and keeps all of them on one selected
 * document. Every selection change goes through SelectedSvg, whose subscription passes the choice
 * on to each child view model and recomputes the preview size in millimetres. Commands create,
 * open, save, rename, close and clear documents, and popup dialogs ask for confirmation before
 * changes can be lost. G-code conversion sets the offset strategy and element filter on the
 * selected document and then passes it to the file list's OpenGCodeRequested callback.
 */
using Avalonia.Collections;
using DorleLix.Modules.Cartesian.Pages.Gcode;
using DorleLix.Modules.Shared.Components.CameraExecutionSettings;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.FileDropdown;
using DorleLix.Modules.Shared.Components.SvgFileList;
using DorleLix.Modules.Shared.Components.SvgLayerManager;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;
using DorleLix.Modules.Shared.Pages.Plugins;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.FileTransformation;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Services.Projects;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Svg;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace DorleLix.Modules.Cartesian.Pages.Svg
{
    public class SvgViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing store for StartWorkAtObjectOrigin; the property reads and writes this preference
        /// object directly and keeps no separate copy.
        /// </summary>
        private readonly StartAtObjectOriginPreference _startAtObjectOrigin;
        private readonly ObservableAsPropertyHelper<bool> _showRecraftWorkspaceButton;
        private SvgModuleFacade _selectedSvg;
        [Reactive] public CameraExecutionSettingsViewModel CameraExecutionSettings { get; set; }
        /// <summary>
        /// Preview extent and offset in millimetres, written only by UpdateSvgPreviewSize; the
        /// width and height never fall below 1.
        /// </summary>
        [Reactive] public double SvgPreviewWidthMm { get; private set; }
        [Reactive] public double SvgPreviewHeightMm { get; private set; }
        [Reactive] public double SvgPreviewOffsetXMm { get; private set; }
        [Reactive] public double SvgPreviewOffsetYMm { get; private set; }

        public bool StartWorkAtObjectOrigin
        {
            get => _startAtObjectOrigin.Value;
            set
            {
                // Skipping equal values avoids a needless preference write and a change
                // notification that would do nothing.
                if (_startAtObjectOrigin.Value == value)
                {
                    return;
                }

                _startAtObjectOrigin.Value = value;
                this.RaisePropertyChanged();
            }
        }
        
        /// <summary>
        /// Shared singleton; a change to its WidthMm or HeightMm triggers RefitOpenSvgs through the
        /// throttled subscription in the constructor.
        /// </summary>
        public CartesianWorkArea WorkArea => CartesianWorkArea.Instance;

        [Reactive] public GCodeViewModel GCode { get; set; }
        public SvgFileListViewModel FileListViewModel { get; }
        public FileDropdownViewModel FileDropdownViewModel { get; }
        public SvgLayerManagerViewModel LayerManager { get; }
        public SvgWorkspaceEditorViewModel Workspace { get; }

        public ReactiveCommand<Unit, Unit> NewSvgCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenSvgCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveSvgCommand { get; }
        public ReactiveCommand<SvgModuleFacade, Unit> DeleteSvgCommand { get; }
        public ReactiveCommand<string, Unit> RenameSvgCommand { get; }
        public ReactiveCommand<Unit, Unit> ConvertSvgToGcodeCommand { get; }
        public ReactiveCommand<SvgModuleFacade, Unit> OpenGcodeCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveChangesCommand { get; }
        public ReactiveCommand<Unit, Unit> CleanListCommand { get; }
        public PluginsViewModel Plugins { get; }

        public bool ShowRecraftWorkspaceButton => _showRecraftWorkspaceButton.Value;
        public ReactiveCommand<Unit, Unit> OpenRecraftPluginCommand { get; }

        /// <summary>
        /// The same list instance is handed to both FileListViewModel and FileDropdownViewModel, so
        /// loading or unloading through UserSvgFiles shows up in both.
        /// </summary>
        public static AvaloniaList<SvgModuleFacade> SvgFiles => UserSvgFiles.Instance.ListaSvgsUsuario;

        /// <summary>
        /// The setter has no equality check, so every assignment, including null, raises a change
        /// notification that the constructor's subscriptions react to.
        /// </summary>
        public SvgModuleFacade SelectedSvg
        {
            get => _selectedSvg;
            set
            {
                _selectedSvg = value;
                this.RaisePropertyChanged();
            }
        }
        
        [Reactive] public bool IsSvgOpen { get; set; }

        /// <summary>
        /// Recomputed only when SelectedSvg changes, so it holds the formatter's IsSaved value as
        /// it was at the moment of selection. It is false when there is no document or no
        /// formatter.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _fileSaved;
        public bool FileSaved => _fileSaved.Value;

        public PopupDialogViewModel UnsavedChangesDialog { get; }
        public PopupDialogViewModel ClearAllDialog { get; }
        public PopupDialogViewModel NoObjectSelectedDialog { get; }

        private readonly ISvgFileDialogService _svgFileDialogService;
        private readonly ProjectImportService _projectImport;
        public SvgViewModel(ISvgFileDialogService svgFileDialogService,
                            Func<IFileTransform, CameraExecutionSettingsViewModel> cameraExecFactory,
                            ProjectImportService projectImport,
                            PluginsViewModel plugins)
        {
            // Starts at 1 by 1 mm, the same fallback UpdateSvgPreviewSize uses when no document is
            // available.
            SvgPreviewWidthMm = 1;
            SvgPreviewHeightMm = 1;
            _startAtObjectOrigin = new StartAtObjectOriginPreference();
            LayerManager = new SvgLayerManagerViewModel();
            // The dialogs are built once here; CleanList, AskToSaveProject and ConvertSvgToGcode
            // fill in Message just before each one opens.
            UnsavedChangesDialog = new PopupDialogViewModel
            {
                Title   = "Alterações não salvas",
                Icon    = IconPacks.Avalonia.Lucide.PackIconLucideKind.TriangleAlert,
                Buttons = PopupDialogButtons.Cancelar | PopupDialogButtons.Salvar | PopupDialogButtons.FecharSemSalvar
            };
            ClearAllDialog = new PopupDialogViewModel
            {
                Title   = "Limpar lista de SVGs",
                Icon    = IconPacks.Avalonia.Lucide.PackIconLucideKind.Trash,
                Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
            };
            NoObjectSelectedDialog = new PopupDialogViewModel
            {
                Title   = "Nenhum objeto selecionado",
                Icon    = IconPacks.Avalonia.Lucide.PackIconLucideKind.Info,
                Buttons = PopupDialogButtons.Ok
            };

            _svgFileDialogService = svgFileDialogService;
            _projectImport = projectImport;
            Plugins = plugins;
            // The workspace receives the same LayerManager instance, so both act on the same
            // layers and selection.
            Workspace = new SvgWorkspaceEditorViewModel(LayerManager);
            // The button shows only when plugins are enabled and Recraft also asks to show it;
            // both WhenAnyValue sources emit at once, so the property has a value from the start.
            _showRecraftWorkspaceButton = Observable.CombineLatest(
                    Plugins.WhenAnyValue(x => x.IsPluginsEnabled),
                    Plugins.Recraft.WhenAnyValue(x => x.ShowWorkspaceButton),
                    (isInternal, show) => isInternal && show
                )
                .ToProperty(this, x => x.ShowRecraftWorkspaceButton);

            OpenRecraftPluginCommand = ReactiveCommand.Create(Plugins.Recraft.Open);

            Plugins.InsertIntoDocumentRequested += InsertPluginGeneration;
            // These delegates let the workspace create blank documents, pick files and report busy
            // status through this view model's services.
            Workspace.BlankDocumentProvider = CreateBlankDocument;
            Workspace.SvgImportFilePicker = () => _svgFileDialogService.OpenDrawingFileAsync();
            Workspace.ImageFilePicker = () => _svgFileDialogService.OpenImageFileAsync();
            Workspace.BusyReporter = _projectImport.SetStatus;
            // Clipboard providers are set only on Windows; on other systems they stay unset.
            if (OperatingSystem.IsWindows())
            {
                LayerManager.ClipboardSequenceNumberProvider = SystemClipboardReader.SequenceNumber;
                LayerManager.ExternalClipboardHasContentProvider = SystemClipboardReader.HasPasteableContent;
                Workspace.ExternalClipboardReader = SystemClipboardReader.TryRead;
            }

            CameraExecutionSettings = cameraExecFactory.Invoke(new GCodeTransformService());
            ConvertSvgToGcodeCommand = ReactiveCommand.Create(ConvertSvgToGcode);
            OpenGcodeCommand = ReactiveCommand.Create<SvgModuleFacade>(OpenGcode);
            // SaveSvgCommand commits the formatter and then writes through the save dialog;
            // SaveChangesCommand only commits the formatter, because it passes false for the disk
            // step.
            SaveSvgCommand = ReactiveCommand.CreateFromTask(async () => { await SaveSvg(SelectedSvg); });
            SaveChangesCommand = ReactiveCommand.CreateFromTask(async () => { await SaveSvg(SelectedSvg, false); });
            NewSvgCommand = ReactiveCommand.Create(() => { CreateBlankDocument(); });
            OpenSvgCommand = ReactiveCommand.CreateFromTask(OpenSvg);
            DeleteSvgCommand = ReactiveCommand.CreateFromTask<SvgModuleFacade>(DeleteSvg);
            RenameSvgCommand = ReactiveCommand.Create<string>(RenameSelectedSvg);
            CleanListCommand = ReactiveCommand.Create(CleanList);

            // The file list gets the same command instances as the page, so an action started from
            // the list runs the same code.
            FileListViewModel = new SvgFileListViewModel
            {
                SvgFiles                = SvgFiles,
                OpenSvgCommand          = OpenSvgCommand,
                SaveSvgCommand          = SaveSvgCommand,
                DeleteSvgCommand        = DeleteSvgCommand,
                ConvertSvgToGcodeCommand= ConvertSvgToGcodeCommand,
                OpenGcodeCommand        = OpenGcodeCommand,
                CleanListCommand        = CleanListCommand
            };

            FileDropdownViewModel = new FileDropdownViewModel()
            {
                Files = SvgFiles,
                RemoveSelectedCommand = DeleteSvgCommand,
                RenameSelectedCommand = RenameSvgCommand
            };
            
            // A null dropdown selection is passed on and clears the open document. A null from the
            // file list is filtered out, so clearing the list's selection alone does not close
            // anything.
            this.WhenAnyValue(x => x.FileDropdownViewModel.SelectedFile)
                .Subscribe(svg => SelectedSvg = svg);

            this.WhenAnyValue(x => x.FileListViewModel.SelectedSvg)
                .Where(svg => svg != null)
                .Subscribe(svg => SelectedSvg = svg);

            // Fans the selection out to every child view model. The layer manager gets the
            // document before the font check and the preview size update run.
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

            // Skip(1) drops the value that arrives at subscription time. The throttle waits until
            // the size has stayed unchanged for 400 ms, so resizing in steps causes a single
            // refit.
            WorkArea.WhenAnyValue(x => x.WidthMm, x => x.HeightMm)
                .Skip(1)
                .Throttle(TimeSpan.FromMilliseconds(400), RxApp.MainThreadScheduler)
                .Subscribe(_ => RefitOpenSvgs());
        }

        /// <summary>
        /// Iterates over a ToList copy, so a change to the list during a refit cannot disturb the
        /// loop. Layers and the preview size are rebuilt only after every document has been
        /// refitted.
        /// </summary>
        private void RefitOpenSvgs()
        {
            foreach (var svg in SvgFiles.ToList())
            {
                svg.RefitCanvasArea(MachineType.Cartesian);
            }
            LayerManager.RebuildLayers();
            UpdateSvgPreviewSize(SelectedSvg);
        }

        private async void CleanList()
        {
            // With nothing loaded it returns before the confirmation dialog is shown.
            if (SvgFiles == null || SvgFiles.Count == 0)
            {
                return;
            }
            
            ClearAllDialog.Message   = "Todos os projetos serão descarregados e quaisquer modificações realizadas no programa serão perdidas.\r\n\r\nTem certeza que deseja prosseguir?";
            
            var result = await ClearAllDialog.OpenAsync();

            // Only an explicit Sim goes ahead; closing the dialog or any other result leaves the
            // list untouched.
            if (result != PopupDialogResult.Sim)
            {
                return;
            }

            // Each facade that was unloaded also has its layer history and any G-code state
            // dropped. GCode may be null when no G-code view is attached.
            foreach (var svgFacade in await UserSvgFiles.Instance.UnloadAllSvgFiles())
            {
                LayerManager.ForgetHistory(svgFacade);
                GCode?.ForgetClosedSvg(svgFacade);
            }
        }

        /// <summary>
        /// Unloads first and then clears layer history and G-code state, the same steps CleanList
        /// applies to each document.
        /// </summary>
        private async Task CloseSvg(SvgModuleFacade facade)
        {
            await UserSvgFiles.Instance.UnloadSvgFile(facade);
            LayerManager.ForgetHistory(facade);
            GCode?.ForgetClosedSvg(facade);
        }

        /// <summary>
        /// Pending text and layer-parameter edits are committed into the documents first, so the
        /// flush that follows writes their latest state.
        /// </summary>
        public Task FlushForShutdownAsync()
        {
            Workspace.CommitTextContentEdit();
            LayerManager.FlushPendingLayerParameterChanges();
            return UserSvgFiles.Instance.FlushAllAsync();
        }

        /// <summary>
        /// Returns false for a null document or when the formatter fails to commit. With
        /// shouldSaveInDisk false it stops after the commit and returns true. Otherwise the result
        /// is whatever the save dialog reports.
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
        /// True means the caller may go on: the user saved successfully or chose to close without
        /// saving. Cancel, a failed save or a null document give false, so DeleteSvg then keeps the
        /// document open.
        /// </summary>
        public async Task<bool> AskToSaveProject(SvgModuleFacade svgSelecionado)
        {
            if (svgSelecionado == null)
            {
                return false;
            }
            
            UnsavedChangesDialog.Message = "O projeto \"" + svgSelecionado.Name + "\" pode ter alterações que ainda não foram salvas no arquivo original. Se continuar sem salvar, elas serão perdidas.";
            
            var result = await UnsavedChangesDialog.OpenAsync();

            return result switch
            {
                PopupDialogResult.Salvar => await SaveSvg(svgSelecionado),
                PopupDialogResult.FecharSemSalvar => true,
                _ => false
            };
        }

        private void ConvertSvgToGcode()
        {
            if (SelectedSvg == null)
            {
                return;
            }

            // Reads the Cartesian G-code setting that restricts generation to the selected
            // objects.
            var onlySelected = global::DorleLix.Modules.Shared.Utils.Globals
                .GCodeSettingsOf(MachineType.Cartesian).GerarSomenteObjetosSelecionados;

            // In selected-only mode, an empty selection shows an info dialog instead of starting
            // conversion.
            if (onlySelected && LayerManager.SelectedObjects.Count == 0)
            {
                NoObjectSelectedDialog.Message = "Selecione pelo menos um objeto no canvas para gerar o Trabalho.";
                NoObjectSelectedDialog.Open();
                return;
            }

            SelectedSvg.GcodeOffsetStrategy = StartWorkAtObjectOrigin
                ? GcodeOffsetStrategy.ObjectOrigin
                : GcodeOffsetStrategy.None;

            // Each selected object is mapped to its top-level element, and Distinct merges
            // duplicates. For example, selecting a path inside group G and also G itself yields
            // just [G]. Null means the whole document is generated.
            SelectedSvg.SelectedElementsForGeneration = onlySelected
                ? LayerManager.SelectedObjects
                    .Select(TopLevelElementOf)
                    .Distinct()
                    .ToList()
                : null;

            // The actual G-code opening is left to whoever set this callback on the file list.
            FileListViewModel.OpenGCodeRequested?.Invoke(SelectedSvg);
        }

        /// <summary>
        /// Walks ParentObject links up to the root object and returns that object's element; an
        /// object without a parent returns its own element.
        /// </summary>
        private static SvgElement TopLevelElementOf(SvgWorkspaceObject obj)
        {
            while (obj.ParentObject != null)
            {
                obj = obj.ParentObject;
            }

            return obj.Element;
        }

        private void OpenGcode(SvgModuleFacade facade)
        {
            // The assignment runs before the check, so a null argument clears the selection and
            // then throws.
            SelectedSvg = facade;

            if (SelectedSvg == null)
            {
                throw new InvalidOperationException();
            }
        }
        
        /// <summary>
        /// Creates a blank Cartesian document, loads it into the shared list and selects it. It
        /// returns the document so the workspace's BlankDocumentProvider gets the same instance.
        /// </summary>
        private SvgModuleFacade CreateBlankDocument()
        {
            SelectedSvg = UserSvgFiles.Instance.LoadSvgFile(
                BlankSvgDocumentFactory.CreateFile(MachineType.Cartesian),
                MachineType.Cartesian);

            return SelectedSvg;
        }

        /// <summary>
        /// Imports the file at the plugin's path into the workspace and reports success or failure
        /// back through Concluido.
        /// </summary>
        private async void InsertPluginGeneration(PluginInsertRequest pedido)
        {
            bool importado = await Workspace.ImportSvgFromPathAsync(pedido.Caminho);
            pedido.Concluido(importado);
        }
        
        private async Task OpenSvg()
        {
            string caminho = await _svgFileDialogService.OpenDrawingFileAsync();

            // A null path means the dialog was cancelled.
            if (caminho == null)
            {
                return;
            }

            try
            {
                string sourcePath = await Workspace.PrepareSvgSourceAsync(caminho, true);

                // A null result from PrepareSvgSourceAsync ends the open without loading anything;
                // the finally block still clears the status.
                if (sourcePath == null)
                {
                    return;
                }

                _projectImport.SetStatus("Abrindo arquivo...");
                SelectedSvg = await UserSvgFiles.Instance.LoadSvgFileAsync(sourcePath, MachineType.Cartesian);
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so the status
                // message never stays visible.
                _projectImport.SetStatus(null);
            }
        }

        private async Task DeleteSvg(SvgModuleFacade facade)
        {
            // Closes only after AskToSaveProject allows it.
            if (!await AskToSaveProject(facade)) { return; }
            await CloseSvg(facade);
        }
        
        private void RenameSelectedSvg(string newName)
        {
            // Renames the dropdown's selected file rather than SelectedSvg; a null file or a blank
            // name is ignored.
            SvgModuleFacade svg = FileDropdownViewModel.SelectedFile;

            if (svg == null || string.IsNullOrWhiteSpace(newName))
            { 
                return;
            }

            svg.SetDisplayName(newName);
            svg.Save();
        }
        
        /// <summary>
        /// Computes the preview as the document size plus a margin on every side, offset so the
        /// document sits at the origin. For example, a 210 mm wide document with ratio 0.1 gets a
        /// 21 mm margin, a preview width of 252 mm and an X offset of -21. With no document it
        /// resets to 1 by 1 mm at offset 0.
        /// </summary>
        private void UpdateSvgPreviewSize(SvgModuleFacade svg)
        {
            if (svg?.Formatter?.SvgDoc == null)
            {
                SvgPreviewWidthMm = 1;
                SvgPreviewHeightMm = 1;
                SvgPreviewOffsetXMm = 0;
                SvgPreviewOffsetYMm = 0;
                return;
            }

            SvgDocument doc = svg.Formatter.SvgDoc;

            double logicalWidth = ConvertSvgUnitToMm(doc.Width);
            double logicalHeight = ConvertSvgUnitToMm(doc.Height);

            // When the width has no positive value, the viewBox width in user units is used at 96
            // per inch. For example, 960 user units become 254 mm.
            if (logicalWidth <= 0)
            {
                if (doc.ViewBox.Width > 0)
                {
                    logicalWidth = doc.ViewBox.Width * 25.4 / 96.0;
                }
            }

            if (logicalHeight <= 0)
            {
                if (doc.ViewBox.Height > 0)
                {
                    logicalHeight = doc.ViewBox.Height * 25.4 / 96.0;
                }
            }

            // Clamps both sizes to at least 1 mm, so a document with no usable size still gets a
            // non-zero preview.
            logicalWidth = Math.Max(1, logicalWidth);
            logicalHeight = Math.Max(1, logicalHeight);

            double outsideMarginMmX = logicalWidth * svg.PreviewOutsideMarginRatio;
            double outsideMarginMmY = logicalHeight * svg.PreviewOutsideMarginRatio;

            SvgPreviewWidthMm = logicalWidth + 2 * outsideMarginMmX;
            SvgPreviewHeightMm = logicalHeight + 2 * outsideMarginMmY;
            SvgPreviewOffsetXMm = -outsideMarginMmX;
            SvgPreviewOffsetYMm = -outsideMarginMmY;
        }

        /// <summary>
        /// Converts a length to millimetres. Pixels, user units and unitless values count as 96 per
        /// inch, so 96 px gives 25.4 mm, and 72 pt also gives 25.4 mm. Any other unit type returns
        /// its raw number unchanged.
        /// </summary>
        private static double ConvertSvgUnitToMm(SvgUnit unit)
        {
            return unit.Type switch
            {
                SvgUnitType.Millimeter => unit.Value,
                SvgUnitType.Centimeter => unit.Value * 10.0,
                SvgUnitType.Inch => unit.Value * 25.4,
                SvgUnitType.Point => unit.Value * (25.4 / 72.0),
                SvgUnitType.Pica => unit.Value * (25.4 / 6.0),
                SvgUnitType.Pixel => unit.Value * (25.4 / 96.0),
                SvgUnitType.User => unit.Value * (25.4 / 96.0),
                SvgUnitType.None => unit.Value * (25.4 / 96.0),
                _ => unit.Value
            };
        }
    }
}
