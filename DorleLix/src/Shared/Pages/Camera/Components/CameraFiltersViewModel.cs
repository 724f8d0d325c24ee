/*
 * Keeps an ordered list of image filters for the camera, lets the user add, reorder, remove and
 * edit them, and sends the whole list to ICameraService whenever the collection changes or the
 * editor of the selected filter reports a change. Filtered and detection bitmaps arrive from
 * service streams and are republished on the UI thread for binding. Detection and tracker options
 * are mirrored both ways: values coming from the service are applied under a guard flag, and edits
 * to the controls are pushed back only when they differ from what the service already holds.
 * EnterDetectionScreen acquires a detection hold and two stream requests that LeaveDetectionScreen
 * releases, so the two calls must be paired. Filter sets are loaded from a JSON file picked by the
 * user or from the app-data file at startup, and are saved as camel-case JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CameraDLL.Models;
using CameraDLL.Models.Filters;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Pages.Camera.ViewModels;
using DorleLix.Modules.Shared.Services.Camera;
using static DorleLix.Modules.Shared.Utils.Common;
using DorleLix.Modules.Shared.ViewModels;
using DynamicData;
using IconPacks.Avalonia.Lucide;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Avalonia.Media.Imaging;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;

namespace DorleLix.Modules.Shared.Pages.Camera.Components;

/// <summary>
/// Construction needs App.Services to provide an ICameraService, because the constructor resolves
/// it with GetRequiredService.
/// </summary>
public class CameraFiltersViewModel : ViewModelBase
{
    // ===========================================================
    // Dialog de erro
    // ===========================================================
    public PopupDialogViewModel ErrorDialog { get; } = new()
    {
        Title = "Erro",
        Icon = PackIconLucideKind.OctagonAlert,
        Buttons = PopupDialogButtons.Ok
    };

    /// <summary>
    /// True from EditMethod until Confirm or BackToMain ends editing.
    /// </summary>
    [Reactive] public bool IsEditingMethod { get; set; } = false;

    // ===========================================================
    // Lista atual de filtros disponíveis
    // ===========================================================
    private ObservableCollection<FilterType> _availableFilterTypes;
    /// <summary>
    /// Filled with every FilterType enum value by InitAvailableFilterTypes.
    /// </summary>
    public ObservableCollection<FilterType> AvailableFilterTypes
    {
        get => _availableFilterTypes;
        set => this.RaiseAndSetIfChanged(ref _availableFilterTypes, value);
    }

    private FilterType _selectedFilterType;
    /// <summary>
    /// The type AddMethod creates next; it starts as the first enum value.
    /// </summary>
    public FilterType SelectedFilterType
    {
        get => _selectedFilterType;
        set => this.RaiseAndSetIfChanged(ref _selectedFilterType, value);
    }

    // ===========================================================
    // Lista de filtros adicionados
    // ===========================================================
    private ObservableCollection<IFilter> _methodsList;
    /// <summary>
    /// Its order is the order sent to the service. The CollectionChanged handler is attached to the
    /// instance created in the constructor, and the code here only mutates that instance (Add,
    /// Move, Remove, Clear) rather than assigning a new one.
    /// </summary>
    public ObservableCollection<IFilter> MethodsList
    {
        get => _methodsList;
        set => this.RaiseAndSetIfChanged(ref _methodsList, value);
    }

    private BaseFilterViewModel? _selectedMethod;
    /// <summary>
    /// Editor view model wrapping one filter from MethodsList; its Changed notifications drive
    /// UpdateCameraService, and UpdateCameraService also calls its Save.
    /// </summary>
    public BaseFilterViewModel? SelectedMethod
    {
        get => _selectedMethod;
        set => this.RaiseAndSetIfChanged(ref _selectedMethod, value);
    }

    private readonly ObservableAsPropertyHelper<Bitmap?> _filteredImage;
    /// <summary>
    /// Holds the last non-null frame, because null bitmaps are filtered out of the stream before
    /// ToProperty.
    /// </summary>
    public Bitmap? FilteredImage => _filteredImage.Value;

    private readonly ObservableAsPropertyHelper<Bitmap?> _detectionImage;
    public Bitmap? DetectionImage => _detectionImage.Value;

    public enum ImageDisplayMode
    {
        Both,
        FilteredOnly,
        DetectionOnly
    }

    /// <summary>
    /// Exposes the enum values as instance properties so they can be read through the view model,
    /// for example as SetImageModeCommand parameters.
    /// </summary>
    public ImageDisplayMode BothMode => ImageDisplayMode.Both;
    public ImageDisplayMode FilteredOnlyMode => ImageDisplayMode.FilteredOnly;
    public ImageDisplayMode DetectionOnlyMode => ImageDisplayMode.DetectionOnly;

    private ImageDisplayMode _imageMode;
    /// <summary>
    /// Starts at Both, the enum's zero value, and is changed only through SetImageMode.
    /// </summary>
    public ImageDisplayMode ImageMode
    {
        get => _imageMode;
        set => this.RaiseAndSetIfChanged(ref _imageMode, value);
    }

    // Ratios de altura de linha do Grid — controlam o colapso quando só um painel está visível
    [Reactive] public GridLength FilteredRowHeight { get; set; }
    [Reactive] public GridLength DetectionRowHeight { get; set; }

    // ===========================================================
    // Imagem estática (captura / importação) exibida no lugar da câmera
    // ===========================================================
    [Reactive] public bool IsUsingStaticImage { get; set; } = false;
    /// <summary>
    /// Holds only the file name of the static image, not its path, and is empty while the camera
    /// stream is shown.
    /// </summary>
    [Reactive] public string StaticImageName { get; set; }

    // ===========================================================
    // Commands
    // ===========================================================
    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> RestoreCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> AddMethodCommand { get; private set; }
    public ReactiveCommand<IFilter, Unit> MoveUpMethodCommand { get; private set; }
    public ReactiveCommand<IFilter, Unit> MoveDownMethodCommand { get; private set; }
    public ReactiveCommand<IFilter, Unit> RemoveMethodCommand { get; private set; }
    public ReactiveCommand<IFilter, Unit> EditMethodCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> LoadFiltersCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> SaveFiltersCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> ResetDefaultsCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> BackToMainCommand { get; private set; }
    /// <summary>
    /// Takes the mode as its parameter and adjusts the two row heights together with ImageMode.
    /// </summary>
    public ReactiveCommand<ImageDisplayMode, Unit> SetImageModeCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> CaptureImageCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> ImportImageCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> BackToCameraCommand { get; private set; }
    public ReactiveCommand<Unit, Unit> OpenCapturesFolderCommand { get; private set; }

    /// <summary>
    /// Resolved once in the constructor and shared by every command and subscription.
    /// </summary>
    public ICameraService CameraService { get; }

    public CameraFiltersViewModel()
    {
        _availableFilterTypes = new();
        _methodsList = new();
        FilteredRowHeight = new GridLength(1, GridUnitType.Star);
        DetectionRowHeight = new GridLength(1, GridUnitType.Star);
        StaticImageName = "";

        // These start values match the fallbacks in PushDetectionOptions and the values in
        // RestoreKalmanDefaults. They are set before InitializeDetectionOptions subscribes, so the
        // Skip(1) there keeps them from being pushed.
        MaxDetectedObjects = 5;
        MaxDetectionFps = 10;
        StabilizeImage = true;
        KalmanDistThreshold = 50;
        KalmanMaxSkipped = 5;
        KalmanDt = 1;
        KalmanProcessNoise = 0.01f;
        KalmanMeasurementNoise = 0.1f;

        var cameraService = App.Services.GetRequiredService<ICameraService>();
        CameraService = cameraService;

        // ObserveOn moves delivery to the UI thread, because ToProperty raises PropertyChanged for
        // bound image controls.
        _filteredImage = CameraService.FilteredImageStream
            .Where(bitmap => bitmap != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, x => x.FilteredImage);

        _detectionImage = CameraService.DetectionImageStream
            .Where(bitmap => bitmap != null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .ToProperty(this, x => x.DetectionImage);

        // Commands and detection subscriptions are created before any filters are loaded, and
        // loading comes last, after the CollectionChanged handler is attached, so the loaded list
        // reaches the service.
        InitCommands();
        InitializeDetectionOptions();
        InitAvailableFilterTypes();

        // Each selected editor's Changed events pass through a 250 ms throttle. For example, a
        // slider dragged for a second with twenty changes produces a single UpdateCameraService
        // call 250 ms after the last change.
        this.WhenAnyValue(x => x.SelectedMethod)
            .Where(x => x != null)
            .SelectMany(filterVm => filterVm!.Changed)
            .Throttle(TimeSpan.FromMilliseconds(250))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => UpdateCameraService());

        // Every add, move, remove or clear sends the full list again. A Clear followed by N Adds
        // therefore produces N+1 calls.
        MethodsList.CollectionChanged += (s, e) => UpdateCameraService();

        LoadFiltersFromAppDataOrDefaults();
    }

    /// <summary>
    /// Synchronous methods use Create, and Task-returning ones use CreateFromTask so the command
    /// runs asynchronously.
    /// </summary>
    private void InitCommands()
    {
        ConfirmCommand = ReactiveCommand.Create(Confirm);
        RestoreCommand = ReactiveCommand.Create(Restore);
        BackToMainCommand = ReactiveCommand.Create(BackToMain);
        AddMethodCommand = ReactiveCommand.Create(AddMethod);
        MoveUpMethodCommand = ReactiveCommand.Create<IFilter>(MoveUpMethod);
        MoveDownMethodCommand = ReactiveCommand.Create<IFilter>(MoveDownMethod);
        EditMethodCommand = ReactiveCommand.Create<IFilter>(EditMethod);
        RemoveMethodCommand = ReactiveCommand.Create<IFilter>(RemoveMethod);
        LoadFiltersCommand = ReactiveCommand.CreateFromTask(LoadFilters);
        SaveFiltersCommand = ReactiveCommand.CreateFromTask(SaveFilters);
        ResetDefaultsCommand = ReactiveCommand.Create(ResetDefaults);
        SetImageModeCommand = ReactiveCommand.Create<ImageDisplayMode>(SetImageMode);
        CaptureImageCommand = ReactiveCommand.CreateFromTask(CaptureImage);
        ImportImageCommand = ReactiveCommand.CreateFromTask(ImportImage);
        BackToCameraCommand = ReactiveCommand.CreateFromTask(BackToCamera);
        OpenCapturesFolderCommand = ReactiveCommand.Create(OpenCapturesFolder);
    }

    private void InitAvailableFilterTypes()
    {
        // Cast turns the untyped array from Enum.GetValues into FilterType values.
        AvailableFilterTypes = new ObservableCollection<FilterType>(
            Enum.GetValues(typeof(FilterType)).Cast<FilterType>());

        SelectedFilterType = AvailableFilterTypes.FirstOrDefault();
    }

    /// <summary>
    /// Calls Save on the editor before leaving edit mode, so its values are kept.
    /// </summary>
    private void Confirm()
    {
        SelectedMethod?.Save();
        IsEditingMethod = false;
    }
    /// <summary>
    /// Calls Restore on the editor and stays in edit mode.
    /// </summary>
    private void Restore()
    {
        SelectedMethod?.Restore();
    }

    /// <summary>
    /// Calls Restore and then leaves edit mode, which discards the editor's pending values.
    /// </summary>
    private void BackToMain()
    {
        SelectedMethod?.Restore();
        IsEditingMethod = false;
    }

    /// <summary>
    /// Appends the new filter at the end of the pipeline. FilterFactory throws ArgumentException
    /// for an unmapped type, and the catch then leaves the list unchanged.
    /// </summary>
    private void AddMethod()
    {
        try
        {
            var filter = FilterFactory(SelectedFilterType);
            MethodsList.Add(filter);
        }
        catch (Exception)
        {
            // falha silenciosa temporária
        }
    }

    private void MoveUpMethod(IFilter filter)
    {
        // IndexOf returns -1 when the filter is absent; both -1 and 0 fail the check, so nothing
        // moves. With three items, the item at index 2 moves to index 1.
        int index = MethodsList.IndexOf(filter);
        if (index > 0)
            MethodsList.Move(index, index - 1);
    }

    private void MoveDownMethod(IFilter filter)
    {
        int index = MethodsList.IndexOf(filter);
        // The last index fails the upper check. With Count 3, index 2 is not below 2, and -1
        // (absent) fails the lower check.
        if (index >= 0 && index < MethodsList.Count - 1)
            MethodsList.Move(index, index + 1);
    }

    private void EditMethod(IFilter filter)
    {
        // Builds a new editor on each call, and setting SelectedMethod subscribes its Changed
        // stream through the constructor pipeline.
        BaseFilterViewModel? vm = FilterViewModelFactory(filter);
        if (vm == null) return;

        SelectedMethod = vm;
        IsEditingMethod = true;
    }

    private void RemoveMethod(IFilter filter)
    {
        // Does nothing if the filter is not in the list.
        MethodsList.Remove(filter);
    }

    /// <summary>
    /// Every path returns Unit.Default. When there is no desktop window, or the picker is
    /// cancelled, it returns without changes.
    /// </summary>
    private async Task<Unit> LoadFilters()
    {
        var window = GetStorageHostWindow();
        if (window == null) return Unit.Default;

        var storageProvider = window.StorageProvider;
        var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Carregar Configuração de Filtros",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Configuração de filtros")
                {
                    Patterns = new[] { "*.json" },
                    MimeTypes = new[] { "application/json" }
                }
            }
        });

        if (result == null || result.Count == 0) return Unit.Default;

        var file = result[0];
        var localPath = file.Path.LocalPath;

        // Only I/O, access and Newtonsoft JsonException failures show the error dialog. A file
        // that parses but has no Filters list is routed to that dialog by throwing JsonException
        // itself. Newtonsoft's reader and serialization exceptions derive from JsonException, so
        // they are caught too.
        FiltersSettings? filtersModel;
        try
        {
            string json;
            using (var stream = await file.OpenReadAsync())
            using (var reader = new StreamReader(stream))
            {
                json = await reader.ReadToEndAsync();
            }
            // Uses default settings. Newtonsoft matches property names case-insensitively by
            // default, so the camel-case names written by SaveFilters still bind.
            filtersModel = JsonConvert.DeserializeObject<FiltersSettings>(json);
            if (filtersModel?.Filters == null)
                throw new JsonException("Arquivo não contém uma lista de filtros.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorDialog.Message = "Arquivo inválido. Selecione um arquivo JSON de filtros da câmera.";
            ErrorDialog.Open();
            return Unit.Default;
        }

        // SelectedMethod is cleared first so that the UpdateCameraService calls triggered by Clear
        // and Add do not Save an editor that belongs to a filter from the old list.
        SelectedMethod = null;
        MethodsList.Clear();

        // Each Add triggers a push to the service. A filter whose Add throws is skipped and the
        // rest are still added.
        foreach (var filter in filtersModel.Filters)
        {
            try
            {
                MethodsList.Add(filter);
            }
            catch (Exception)
            {
                // falha silenciosa temporária
            }
        }
        return Unit.Default;
    }

    private async Task<Unit> SaveFilters()
    {
        // Commits the open editor so that its values are included in the JSON.
        SelectedMethod?.Save();

        // Serializes MethodsList itself, in its current order.
        var listOfFilters = new FiltersSettings { Filters = MethodsList };

        var jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented
        };
        // The JSON is built before the picker opens. Property names become camel case, and the
        // output is indented.
        string json = JsonConvert.SerializeObject(listOfFilters, jsonSettings);

        var window = GetStorageHostWindow();
        if (window == null) return Unit.Default;

        var storageProvider = window.StorageProvider;
        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Salvar Configuração de Filtros",
            DefaultExtension = "json",
            SuggestedFileName = "filters.json",
            ShowOverwritePrompt = true,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("JSON Files")
                {
                    Patterns = new[] { "*.json" }
                }
            }
        });

        // A cancelled save picker returns null, and nothing is written.
        if (file == null) return Unit.Default;

        // Writes to the picked file's local path, replacing any existing content.
        await File.WriteAllTextAsync(file.Path.LocalPath, json);
        return Unit.Default;
    }

    /// <summary>
    /// Salva o frame bruto atual da câmera na pasta de capturas (com timestamp no
    /// nome) e o exibe no lugar da câmera, para que os filtros atuais possam ser
    /// ajustados com base nessa imagem congelada.
    /// </summary>
    private async Task CaptureImage()
    {
        // The name uses local time with milliseconds (fff), so two captures within the same second
        // still get distinct names.
        var filePath = Path.Combine(
            CaminhosDiretorios.CameraCaptures,
            $"captura_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");

        // Both steps share one try, so a failure in either shows the dialog and skips
        // ShowStaticImage. If only the second step fails, the saved PNG stays in the captures
        // folder.
        try
        {
            await CameraService.SaveRawFrameAsync(filePath);
            await CameraService.SetStaticImageAsync(filePath);
        }
        catch (Exception)
        {
            ErrorDialog.Message = "Não foi possível capturar a imagem. Verifique se há uma câmera selecionada e transmitindo.";
            ErrorDialog.Open();
            return;
        }

        ShowStaticImage(filePath);
    }

    /// <summary>
    /// Abre o explorador para o usuário escolher uma imagem do disco e a exibe no
    /// lugar da câmera, para que os filtros possam ser ajustados em cima dela.
    /// </summary>
    private async Task ImportImage()
    {
        // Without a desktop window the import does nothing and shows no message.
        var window = GetStorageHostWindow();
        if (window == null) return;

        var storageProvider = window.StorageProvider;
        var results = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importar Imagem para Detecção",
            AllowMultiple = false,
            SuggestedStartLocation = await window.StorageProvider
                .TryGetFolderFromPathAsync(CaminhosDiretorios.CameraCaptures),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Imagens")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff", "*.webp" }
                }
            }
        });

        if (results == null || results.Count == 0) return;

        var file = results[0];
        var filePath = file.Path.LocalPath;

        try
        {
            // The service reads the chosen file from its own path, and nothing is copied into the
            // captures folder.
            await CameraService.SetStaticImageAsync(filePath);
        }
        catch (Exception)
        {
            ErrorDialog.Message = "Não foi possível abrir a imagem. Selecione um arquivo PNG, JPG ou BMP válido.";
            ErrorDialog.Open();
            return;
        }

        ShowStaticImage(filePath);
    }

    /// <summary>
    /// Volta a exibir o stream da câmera (remove a imagem estática capturada/importada).
    /// </summary>
    private async Task BackToCamera()
    {
        // Failures from the service are ignored, and the UI flags below are reset either way.
        try
        {
            await CameraService.ClearStaticImageAsync();
        }
        catch (Exception)
        {
            // falha silenciosa temporária
        }

        IsUsingStaticImage = false;
        StaticImageName = "";
    }

    /// <summary>
    /// Disparado quando o usuário sai da página de ajuste de filtros/detecção
    /// (ver <see cref="LeaveDetectionScreen"/>).
    /// </summary>
    public event Action? DetectionScreenLeft;

    /// <summary>
    /// Hold de detecção + streams de dupla visualização abertos enquanto o usuário
    /// está nesta tela (ver <see cref="EnterDetectionScreen"/>).
    /// </summary>
    private IDisposable? _detectionRunningHold;
    /// <summary>
    /// Non-null only between EnterDetectionScreen and LeaveDetectionScreen; disposing the value
    /// ends the stream request.
    /// </summary>
    private IDisposable? _filteredStream;
    private IDisposable? _detectionStream;

    /// <summary>
    /// Disparado ao entrar na tela de ajuste de filtros e detecção: mantém o loop de
    /// detecção contínuo enquanto o usuário estiver na tela, e também mantém os dois
    /// streams em dupla visualização ativos — o painel superior (filtros) só é
    /// preenchido se alguém estiver consumindo esse stream.
    /// </summary>
    public void EnterDetectionScreen()
    {
        // The ??= operators make repeated Enter calls reuse the existing hold and streams instead
        // of acquiring new ones.
        _detectionRunningHold ??= CameraService.HoldDetectionRunning();
        _filteredStream ??= CameraService.RequestStream(StreamType.Filtered);
        _detectionStream ??= CameraService.RequestStream(StreamType.Detection);
    }

    /// <summary>
    /// Disparado ao sair desta tela: libera o hold de detecção contínua e os streams
    /// de dupla visualização, sai do modo imagem estática e devolve a configuração
    /// atual de filtros/detecção ao serviço antes de disparar <see cref="DetectionScreenLeft"/>.
    /// </summary>
    public void LeaveDetectionScreen()
    {
        // Each handle is nulled after disposal, so a later EnterDetectionScreen acquires fresh
        // ones and a second Leave does not dispose twice.
        _detectionRunningHold?.Dispose();
        _detectionRunningHold = null;

        _filteredStream?.Dispose();
        _filteredStream = null;
        _detectionStream?.Dispose();
        _detectionStream = null;

        // BackToCamera starts without being awaited. IsUsingStaticImage and StaticImageName reset
        // only after ClearStaticImageAsync completes, which may happen after this method returns.
        LeaveStaticImage();
        // Sends the current filter list and detection options. PushDetectionOptions returns
        // without a call when the service already holds equivalent options.
        UpdateCameraService();
        PushDetectionOptions();

        // Raised last, after the holds, streams and settings have been handled.
        DetectionScreenLeft?.Invoke();
    }

    /// <summary>
    /// Sai do modo imagem estática (captura/importação) e volta a seguir o stream da
    /// câmera. Idempotente: não faz nada se já não estiver em modo estático.
    /// </summary>
    public void LeaveStaticImage()
    {
        // The discard drops the returned Task. Any exception inside BackToCamera is caught there.
        if (IsUsingStaticImage)
            _ = BackToCamera();
    }

    private void ShowStaticImage(string filePath)
    {
        StaticImageName = Path.GetFileName(filePath);
        IsUsingStaticImage = true;
    }

    /// <summary>
    /// With UseShellExecute, the folder path is opened by the operating system's default handler.
    /// Any failure to start it is ignored.
    /// </summary>
    private static void OpenCapturesFolder()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = CaminhosDiretorios.CameraCaptures,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // falha silenciosa temporária
        }
    }

    /// <summary>
    /// Janela que hospeda os pickers de abrir/salvar arquivo: tenta primeiro a janela
    /// marcada como ativa e recai para <c>MainWindow</c> quando nenhuma está ativa.
    /// </summary>
    private static Window? GetStorageHostWindow()
    {
        // Only the classic desktop lifetime has windows to host pickers. Any other lifetime
        // returns null, and the callers then return quietly.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        // Prefers the active window; MainWindow may itself be null, which callers also treat as no
        // window.
        return lifetime.Windows.FirstOrDefault(w => w.IsActive)
            ?? lifetime.MainWindow;
    }

    /// <summary>
    /// Replaces the list with six filters in this order: brightness/contrast, Gaussian blur, dilate
    /// 7×1, color threshold, Canny, and dilate 3×3. The two dilates use explicit values instead of
    /// the factory's 3×4.
    /// </summary>
    private void ResetDefaults()
    {
        MethodsList.Clear();

        var defaults = new List<IFilter>
        {
            new BrightnessContrastFilter { Brightness = 35, Contrast = 1f },
            FilterFactory(FilterType.GaussianBlur),
            new DilateFilter { KSize = 7, Iterations = 1 },
            FilterFactory(FilterType.ColorThreshold),
            FilterFactory(FilterType.Canny),
            new DilateFilter { KSize = 3, Iterations = 3 }
        };

        // DynamicData's list extension adds the items in order into the same collection, so the
        // CollectionChanged handler still fires.
        MethodsList.Add(defaults);
    }

    /// <summary>
    /// Carrega a configuração de filtros salva em disco; na primeira execução (nada salvo
    /// ainda), recarrega os filtros padrão de <see cref="ResetDefaults"/>.
    /// Feito no construtor para que o serviço já receba os filtros certos.
    /// </summary>
    private void LoadFiltersFromAppDataOrDefaults()
    {
        // A missing file, an unreadable or invalid file, or an empty Filters list all fall through
        // to ResetDefaults. For example, a saved file with "filters": [] fails the Any() check and
        // gets the defaults.
        try
        {
            string saveFilePath = CaminhosArquivos.CameraFilters;
            if (File.Exists(saveFilePath))
            {
                var json = File.ReadAllText(saveFilePath);
                var saved = JsonConvert.DeserializeObject<FiltersSettings>(json);
                if (saved?.Filters != null && saved.Filters.Any())
                {
                    SelectedMethod = null;
                    MethodsList.Clear();
                    foreach (var filter in saved.Filters)
                        MethodsList.Add(filter);
                    return;
                }
            }
        }
        catch (Exception)
        {
            // falha silenciosa temporária — recai para os filtros padrão abaixo
        }

        ResetDefaults();
    }

    private void UpdateCameraService()
    {
        // Saves the open editor first so its edits are written into the filter before the snapshot
        // is taken.
        SelectedMethod?.Save();
        // ToList creates a new list, so later reordering of MethodsList does not change the config
        // already sent. The filter objects themselves are shared.
        var filterList = MethodsList.ToList();
        var config = new FiltersSettings { Filters = filterList };
        CameraService.SetFilters(config);
    }

    private void SetImageMode(ImageDisplayMode mode)
    {
        ImageMode = mode;

        // Each row collapses to 0 only when the other panel is shown alone. For example,
        // DetectionOnly gives filtered 0 and detection 1*, while Both gives 1* each, which splits
        // the space equally.
        FilteredRowHeight = ImageMode == ImageDisplayMode.DetectionOnly
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);

        DetectionRowHeight = ImageMode == ImageDisplayMode.FilteredOnly
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
    }

    private static IFilter FilterFactory(FilterType filterType)
    {
        // Provides the starting parameters for each type. An unmapped type throws
        // ArgumentException, which AddMethod catches.
        return filterType switch
        {
            FilterType.GaussianBlur => new GaussianBlurFilter { KSize = 5, SigmaX = 0.5f },
            FilterType.Blur => new BlurFilter { KSize = 5 },
            FilterType.Canny => new CannyFilter { MinThreshold = 50, MaxThreshold = 150, ApertureSize = 3, L2Gradient = false },
            FilterType.Sobel => new SobelFilter { Dx = 1, Dy = 0, KSize = 3, Scale = 1, Delta = 0 },
            FilterType.ColorThreshold => new ColorThresholdFilter { RMin = 0, RMax = 120, GMin = 0, GMax = 255, BMin = 0, BMax = 255 },
            FilterType.HsvThreshold => new HsvThresholdFilter { HMin = 0, HMax = 179, SMin = 60, SMax = 255, VMin = 0, VMax = 255 },
            FilterType.Dilate => new DilateFilter { KSize = 3, Iterations = 4 },
            FilterType.Erode => new ErodeFilter { KSize = 7, Iterations = 1 },
            FilterType.GrayScale => new GrayScaleFilter(),
            FilterType.BrightnessContrast => new BrightnessContrastFilter { Brightness = 0, Contrast = 1f },
            _ => throw new ArgumentException($"Unknown filter type: {filterType}")
        };
    }

    private static BaseFilterViewModel FilterViewModelFactory(IFilter filter)
    {
        BaseFilterViewModel? vm = null;
        // Chooses the editor by filter.Type and casts to the matching class. A Type that does not
        // match the object's class makes the cast throw InvalidCastException, and an unlisted type
        // throws Exception. EditMethod does not catch either one.
        switch (filter.Type)
        {
            case FilterType.GrayScale: vm = new GrayScaleFilterViewModel((GrayScaleFilter)filter); break;
            case FilterType.GaussianBlur: vm = new GaussianBlurFilterViewModel((GaussianBlurFilter)filter); break;
            case FilterType.Blur: vm = new BlurFilterViewModel((BlurFilter)filter); break;
            case FilterType.Canny: vm = new CannyFilterViewModel((CannyFilter)filter); break;
            case FilterType.Sobel: vm = new SobelFilterViewModel((SobelFilter)filter); break;
            case FilterType.ColorThreshold: vm = new ColorThresholdFilterViewModel((ColorThresholdFilter)filter); break;
            case FilterType.HsvThreshold: vm = new HsvThresholdFilterViewModel((HsvThresholdFilter)filter); break;
            case FilterType.Dilate: vm = new DilateFilterViewModel((DilateFilter)filter); break;
            case FilterType.Erode: vm = new ErodeFilterViewModel((ErodeFilter)filter); break;
            case FilterType.BrightnessContrast: vm = new BrightnessContrastFilterViewModel((BrightnessContrastFilter)filter); break;
            default: throw new Exception($"Unknown filter type: {filter.Type}");
        }
        return vm;
    }

    /// <summary>
    /// Fixed bounds exposed for the detection inputs.
    /// </summary>
    public int MinDetectedObjects => 1;
    public int MaxDetectedObjectsLimit => 20;
    /// <summary>
    /// Nullable so that an empty input is possible; PushDetectionOptions replaces null with 5 (and
    /// null FPS with 10).
    /// </summary>
    [Reactive] public int? MaxDetectedObjects { get; set; }

    public int MinDetectionFps => 5;
    public int MaxDetectionFpsLimit => 30;
    [Reactive] public int? MaxDetectionFps { get; set; }
    [Reactive] public bool StabilizeImage { get; set; }
    [Reactive] public bool DetectInnerContours { get; set; }

    /// <summary>
    /// Tracker parameters; each null is replaced in PushDetectionOptions by the same default the
    /// constructor sets.
    /// </summary>
    [Reactive] public double? KalmanDistThreshold { get; set; }
    [Reactive] public int? KalmanMaxSkipped { get; set; }
    [Reactive] public double? KalmanDt { get; set; }
    [Reactive] public double? KalmanProcessNoise { get; set; }
    [Reactive] public double? KalmanMeasurementNoise { get; set; }

    public double MinKalmanDistThreshold => 1;
    public double MaxKalmanDistThreshold => 1000;
    public int MinKalmanMaxSkipped => 0;
    public int MaxKalmanMaxSkipped => 100;
    /// <summary>
    /// These are float literals widened to double, so MinKalmanDt is about 0.0099999998 rather than
    /// exactly 0.01, and MinKalmanNoise is likewise approximate.
    /// </summary>
    public double MinKalmanDt => 0.01f;
    public double MaxKalmanDt => 10;
    public double MinKalmanNoise => 0.0001f;
    public double MaxKalmanNoise => 100;

    public ReactiveCommand<Unit, Unit> RestoreKalmanDefaultsCommand { get; private set; }

    /// <summary>
    /// Restaura os valores-padrão do rastreador de caixas e empurra a mudança para o
    /// serviço sem engatilhar o loop de realimentação reativo.
    /// </summary>
    public void RestoreKalmanDefaults()
    {
        // The flag blocks only pushes made synchronously while these setters run. The 400 ms
        // throttled subscription fires after the flag is reset, and it then returns early if the
        // values already match the service.
        _applyingDetectionOptions = true;
        try
        {
            KalmanDistThreshold = 50;
            KalmanMaxSkipped = 5;
            KalmanDt = 1;
            KalmanProcessNoise = 0.01f;
            KalmanMeasurementNoise = 0.1f;
        }
        finally
        {
            _applyingDetectionOptions = false;
        }
        // One explicit push sends all five values together.
        PushDetectionOptions();
    }

    // O CameraService é a fonte única de verdade: mudanças vindas de fora (limpeza/padrões)
    // são aplicadas aos controles reativos via DetectionOptionsStream, e a reflexão reativa
    // dos controles se resume a gravar no serviço sempre que algo realmente divergir disso.
    private bool _applyingDetectionOptions;

    /// <summary>
    /// Skip(1) drops the value WhenAnyValue emits on subscription. Counts are throttled 250 ms and
    /// tracker values 400 ms. The two booleans push immediately and synchronously, so while
    /// ApplyDetectionOptions has the flag set, those pushes are blocked.
    /// </summary>
    private void InitializeDetectionOptions()
    {
        RestoreKalmanDefaultsCommand = ReactiveCommand.Create(RestoreKalmanDefaults);
        // Service updates are applied on the UI thread, where the bound properties live.
        CameraService.DetectionOptionsStream
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ApplyDetectionOptions);

        this.WhenAnyValue(x => x.MaxDetectedObjects, x => x.MaxDetectionFps)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(250))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => PushDetectionOptions());

        this.WhenAnyValue(
                x => x.KalmanDistThreshold,
                x => x.KalmanMaxSkipped,
                x => x.KalmanDt,
                x => x.KalmanProcessNoise,
                x => x.KalmanMeasurementNoise)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(400))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => PushDetectionOptions());

        this.WhenAnyValue(x => x.StabilizeImage, x => x.DetectInnerContours)
            .Skip(1)
            .Subscribe(_ => PushDetectionOptions());
    }

    /// <summary>
    /// Copies the service's options into the controls, with float values widening to double. The
    /// flag in the try/finally keeps the setters from pushing the same values straight back.
    /// </summary>
    private void ApplyDetectionOptions(CameraDetectionOptions options)
    {
        _applyingDetectionOptions = true;
        try
        {
            MaxDetectedObjects = options.MaxObjects;
            MaxDetectionFps = options.MaxDetectionFps;
            StabilizeImage = options.StabilizeImage;
            DetectInnerContours = options.DetectInnerContours;
            KalmanDistThreshold = options.KalmanDistThreshold;
            KalmanMaxSkipped = options.KalmanMaxSkipped;
            KalmanDt = options.KalmanDt;
            KalmanProcessNoise = options.KalmanProcessNoise;
            KalmanMeasurementNoise = options.KalmanMeasurementNoise;
        }
        finally
        {
            _applyingDetectionOptions = false;
        }
    }

    private void PushDetectionOptions()
    {
        // Set while ApplyDetectionOptions or RestoreKalmanDefaults assigns properties.
        if (_applyingDetectionOptions) return;

        // Null inputs fall back to the constructor defaults, and tracker doubles are narrowed to
        // float for the options object.
        var desired = new CameraDetectionOptions
        {
            MaxObjects = MaxDetectedObjects ?? 5,
            MaxDetectionFps = MaxDetectionFps ?? 10,
            StabilizeImage = StabilizeImage,
            DetectInnerContours = DetectInnerContours,
            KalmanDistThreshold = (float?)KalmanDistThreshold ?? 50f,
            KalmanMaxSkipped = KalmanMaxSkipped ?? 5,
            KalmanDt = (float?)KalmanDt ?? 1f,
            KalmanProcessNoise = (float?)KalmanProcessNoise ?? 0.01f,
            KalmanMeasurementNoise = (float?)KalmanMeasurementNoise ?? 0.1f
        };

        // Compares the normalized desired options with the service's current ones. For example,
        // retyping the value already in force causes no SetDetectionOptions call.
        if (desired.Normalized().IsEquivalentTo(CameraService.DetectionOptions)) return;
        CameraService.SetDetectionOptions(desired);
    }
}
