/*
 * A view model that lists, uploads, opens for viewing, starts and deletes G-code files on the SD
 * card of the session's Cartesian controller. AvailableSdFiles mirrors the current controller's
 * SdFileList.GCodeFiles and is rebound whenever the session's controller changes. The SD list is
 * refreshed automatically once a controller is ready. All five commands share one can-execute gate
 * that blocks them while a transfer, refresh or delete flag is set. The host must call
 * ConfigureExecutionFileAccess before upload and open can do any work, and every outcome,
 * including errors, is reported through StatusMessage rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using DorleLix.Modules.Cartesian.Services.Machine;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using static DorleLix.Modules.Cartesian.Services.Machine.Context.SdFileList;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Session;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Cartesian.Pages.Gcode.Components;

public class GCodeSelectorViewModel : ReactiveObject
{
    private readonly ISession _session;
    private ObservableCollection<SdFileInfo> _availableSdFiles;
    /// <summary>
    /// Returns the open job's file name, path and destination, or null when there is nothing to
    /// upload. It stays null until ConfigureExecutionFileAccess runs, and upload then reports that
    /// no job is open.
    /// </summary>
    private Func<(string FileName, string FilePath, string Destination)?>? _getOpenGcodeForSdUpload;
    /// <summary>
    /// Receives a file name and the downloaded file text. Open checks it for null before starting
    /// any download.
    /// </summary>
    private Func<string, string, Task>? _loadSdGcodeIntoExecution;

    public ObservableCollection<SdFileInfo> AvailableSdFiles
    {
        get => _availableSdFiles;
        private set
        {
            // The reference check keeps the CollectionChanged handler from being attached twice to
            // the same collection.
            if (ReferenceEquals(_availableSdFiles, value))
                return;

            // The handler moves from the old collection to the new one, so the count-based
            // properties follow whichever collection is bound now.
            if (_availableSdFiles is not null)
                _availableSdFiles.CollectionChanged -= UpdateAvailableSdFileSummary;

            this.RaiseAndSetIfChanged(ref _availableSdFiles, value);

            if (_availableSdFiles is not null)
                _availableSdFiles.CollectionChanged += UpdateAvailableSdFileSummary;

            this.RaisePropertyChanged(nameof(HasAvailableSdFiles));
            this.RaisePropertyChanged(nameof(SdFileCountText));
            // The empty-list message and the storage summary came from a snapshot of the previous
            // collection. They stay hidden until the next refresh applies a new snapshot.
            ShowEmptySdFileMessage = false;
            HasSdStorageInfo = false;
        }
    }

    [Reactive]
    public bool IsTransferringFile { get; private set; }

    [Reactive]
    public bool IsRefreshingFiles { get; private set; }

    [Reactive]
    public bool IsDeletingFile { get; private set; }

    [Reactive]
    public int TransferProgress { get; private set; }

    [Reactive]
    public bool IsTransferProgressIndeterminate { get; private set; }

    [Reactive]
    public string StatusMessage { get; private set; }

    [Reactive]
    public bool ShowEmptySdFileMessage { get; private set; }

    [Reactive]
    public bool HasSdStorageInfo { get; private set; }

    [Reactive]
    public string SdStorageSummary { get; private set; }

    [Reactive]
    public int SdStorageUsedPercentage { get; private set; }

    /// <summary>
    /// A null collection counts as empty, so HasAvailableSdFiles is false and the text is "0
    /// arquivos". A count of 1 gives the singular form and 3 gives "3 arquivos".
    /// </summary>
    public bool HasAvailableSdFiles => AvailableSdFiles?.Count > 0;
    public string SdFileCountText => AvailableSdFiles?.Count is 1 ? "1 arquivo" : $"{AvailableSdFiles?.Count ?? 0} arquivos";

    public ReactiveCommand<Unit, Unit> UploadOpenGcodeCommand { get; }
    public ReactiveCommand<SdFileInfo, Unit> OpenSdFileCommand { get; }
    public ReactiveCommand<SdFileInfo, Unit> ExecuteSdFileCommand { get; }
    public ReactiveCommand<SdFileInfo, Unit> DeleteSdFileCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshSdFilesCommand { get; }
    public PopupDialogViewModel DeleteSdFileDialog { get; }

    public GCodeSelectorViewModel(ISession session)
    {
        StatusMessage = string.Empty;
        SdStorageSummary = string.Empty;
        DeleteSdFileDialog = new PopupDialogViewModel
        {
            Title = "Remover arquivo do cartão SD",
            Icon = PackIconLucideKind.Trash,
            Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
        };
        _session = session;
        BindAvailableSdFilesToCurrentController();
        RefreshSdFilesWhenControllerIsReady();

        // This is true only when no transfer, refresh or delete is running. ExecuteSdFileAsync
        // sets none of these flags, so starting a file does not disable the other commands.
        var canOperateSdFiles = this.WhenAnyValue(
            x => x.IsTransferringFile,
            x => x.IsRefreshingFiles,
            x => x.IsDeletingFile,
            (transferring, refreshing, deleting) =>
                !transferring && !refreshing && !deleting);

        UploadOpenGcodeCommand = ReactiveCommand.CreateFromTask(UploadOpenGcodeAsync, canOperateSdFiles);
        RefreshSdFilesCommand = ReactiveCommand.CreateFromTask(RefreshSdFilesAsync, canOperateSdFiles);
        OpenSdFileCommand = ReactiveCommand.CreateFromTask<SdFileInfo>(OpenSdFileAsync, canOperateSdFiles);
        ExecuteSdFileCommand = ReactiveCommand.CreateFromTask<SdFileInfo>(ExecuteSdFileAsync, canOperateSdFiles);
        DeleteSdFileCommand = ReactiveCommand.CreateFromTask<SdFileInfo>(DeleteSdFileAsync, canOperateSdFiles);
    }

    /// <summary>
    /// The upload-source and load-into-execution delegates are stored here, and a later call
    /// replaces both.
    /// </summary>
    public void ConfigureExecutionFileAccess(
        Func<(string FileName, string FilePath, string Destination)?> getOpenGcodeForSdUpload,
        Func<string, string, Task> loadSdGcodeIntoExecution)
    {
        _getOpenGcodeForSdUpload = getOpenGcodeForSdUpload;
        _loadSdGcodeIntoExecution = loadSdGcodeIntoExecution;
    }

    private void BindAvailableSdFilesToCurrentController()
    {
        // A null or non-Cartesian controller maps to a null collection, which clears the bound
        // list. ObserveOn moves the assignment to the UI thread because the setter raises bound
        // property changes.
        _session
            .WhenAnyValue(x => x.Controller)
            .Select(controller => (controller as CartesianController)?.Context.SdFileList.GCodeFiles)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(files => AvailableSdFiles = files);
    }

    private void RefreshSdFilesWhenControllerIsReady()
    {
        // Two triggers feed the refresh: any Cartesian controller once its settings Info first
        // arrives while it reports an SD card, and a LandeVoApi controller once HasSdCard first
        // turns true. Both can fire for the same controller. The IsRefreshingFiles guard then
        // drops the second call if the first is still running. The returned task is discarded, so
        // RefreshSdFilesAsync must handle its own exceptions.
        Observable.Merge(
                ObserveControllersReadyForCommands()
                    .Where(controller => controller.Context.Capabilities.HasSdCard),
                ObserveLandeVoSdCardDetected())
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(controller => RefreshSdFilesAsync(controller));
    }

    /// <summary>
    /// For a controller whose Api is a LandeVoApi, this emits it once when HasSdCard first becomes
    /// true. Any other controller contributes nothing.
    /// </summary>
    private IObservable<CartesianController> ObserveLandeVoSdCardDetected()
    {
        return _session
            .WhenAnyValue(x => x.Controller)
            .Select(controller =>
            {
                // Returning an empty sequence lets Switch drop whatever the previous controller
                // was still waiting on.
                if (controller is not CartesianController cartesian || cartesian.Api is not LandeVoApi)
                    return Observable.Empty<CartesianController>();

                // Take(1) limits each controller to one automatic refresh from this trigger, even
                // if HasSdCard later toggles.
                return cartesian.Context.Capabilities
                    .WhenAnyValue(c => c.HasSdCard)
                    .Where(hasSdCard => hasSdCard)
                    .Take(1)
                    .Select(_ => cartesian);
            })
            .Switch();
    }

    /// <summary>
    /// Emits each Cartesian controller once, when its Settings.Info first becomes non-null. Because
    /// of Switch, a controller replaced in the session before that point never emits.
    /// </summary>
    private IObservable<CartesianController> ObserveControllersReadyForCommands()
    {
        return _session
            .WhenAnyValue(x => x.Controller)
            .Select(controller =>
            {
                if (controller is not CartesianController cartesian)
                    return Observable.Empty<CartesianController>();

                return cartesian.Context.Settings
                    .WhenAnyValue(settings => settings.Info)
                    .Where(info => info is not null)
                    .Take(1)
                    .Select(_ => cartesian);
            })
            .Switch();
    }

    private async Task UploadOpenGcodeAsync()
    {
        // When this fails, TryGetConnectedSdController has already written the reason to
        // StatusMessage.
        if (!TryGetConnectedSdController(out var controller))
            return;

        var uploadSource = _getOpenGcodeForSdUpload?.Invoke();
        // This branch covers a missing delegate, a null result, and a path that no longer exists
        // on disk.
        if (uploadSource is not { } file || !File.Exists(file.FilePath))
        {
            StatusMessage = "Abra um Trabalho antes de enviar.";
            return;
        }

        try
        {
            IsTransferringFile = true;
            IsTransferProgressIndeterminate = false;
            TransferProgress = 0;
            StatusMessage = $"Enviando {file.FileName} para o cartão SD...";
            // Progress<int> posts its callbacks to the synchronization context captured here.
            // Creating it on the UI thread keeps TransferProgress updates on that thread.
            var progress = new Progress<int>(value => TransferProgress = value);
            // If the Api does not implement ICartesianApi, the cast throws inside the try, and the
            // general catch reports it as a send error.
            var api = (ICartesianApi)controller.Api;
            var success = await api.SD_SendGcode(file.FileName, file.FilePath, progress, file.Destination);
            if (!success)
            {
                // The API's own error text is preferred, with a generic message as the fallback.
                StatusMessage = api.LastSendError ?? "Não foi possível enviar o arquivo para o cartão SD.";
                return;
            }

            TransferProgress = 100;
            StatusMessage = "Arquivo enviado. Atualizando a lista...";
            // This direct call bypasses the command gate. If a refresh is already running, the
            // call returns at once and the list is not reloaded.
            await RefreshSdFilesAsync(controller);
            StatusMessage = $"{file.FileName} foi enviado para o cartão SD.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Envio cancelado.";
        }
        catch (Exception e)
        {
            StatusMessage = $"Erro ao enviar arquivo: {e.Message}";
        }
        finally
        {
            IsTransferringFile = false;
        }
    }

    private async Task OpenSdFileAsync(SdFileInfo sdFile)
    {
        if (!TryGetConnectedSdController(out var controller))
            return;

        if (_loadSdGcodeIntoExecution is null)
        {
            StatusMessage = "A tela Execução não está disponível.";
            return;
        }

        try
        {
            IsTransferringFile = true;
            // Without a positive size there is nothing to measure download progress against, so
            // the bar is set to indeterminate.
            IsTransferProgressIndeterminate = sdFile.Size <= 0;
            TransferProgress = 0;
            StatusMessage = $"Carregando {sdFile.FileName} para visualização...";
            // BeginFileDownload sits inside the try, so the EndFileDownload in finally runs even
            // when the download fails or throws.
            controller.Connection.BeginFileDownload();

            // The download fills the first 90 percent of the bar and loading into execution uses
            // the rest. For example, a reported 50 becomes 50 * 90 / 100 = 45.
            var downloadProgress = new Progress<int>(value => TransferProgress = value * 90 / 100);
            var content = await LoadSdFileContentAsync(controller, sdFile, downloadProgress);

            IsTransferProgressIndeterminate = false;
            TransferProgress = 90;
            StatusMessage = $"Preparando a visualização de {sdFile.FileName}...";
            await _loadSdGcodeIntoExecution(sdFile.FileName, content);
            TransferProgress = 100;
            StatusMessage = $"{sdFile.FileName} está pronto para visualizar.";
        }
        catch (TimeoutException)
        {
            StatusMessage = "A máquina não respondeu à leitura do arquivo.";
        }
        catch (Exception e)
        {
            StatusMessage = $"Erro ao abrir arquivo: {e.Message}";
        }
        finally
        {
            controller.Connection.EndFileDownload();
            IsTransferProgressIndeterminate = false;
            IsTransferringFile = false;
        }
    }

    /// <summary>
    /// A WiFi connection downloads the file directly by name. Other connections read it through the
    /// interpreter, which receives a delegate that sends SD_ShowFiles for the file along with the
    /// expected size.
    /// </summary>
    private static Task<string> LoadSdFileContentAsync(
        CartesianController controller,
        SdFileInfo sdFile,
        IProgress<int> progress)
    {
        if (controller.Connection is WiFiConnection wifi)
            return wifi.DownloadSdFile(sdFile.FileName, progress);

        var api = (ICartesianApi)controller.Api;
        return controller.Context.Interpreter.ReadSdFileAsync(
            () => api.SD_ShowFiles(sdFile.FileName),
            progress: progress,
            expectedSize: sdFile.Size);
    }

    /// <summary>
    /// This method only sends the start command. It sets no busy flag and reports no progress, so
    /// the UI shows only the status messages.
    /// </summary>
    private async Task ExecuteSdFileAsync(SdFileInfo sdFile)
    {
        if (!TryGetConnectedSdController(out var controller))
            return;

        try
        {
            StatusMessage = $"Iniciando {sdFile.FileName} na máquina...";
            await ((ICartesianApi)controller.Api).SD_ExecuteGcode(sdFile.FileName);
            StatusMessage = $"{sdFile.FileName} foi iniciado na máquina.";
        }
        catch (Exception e)
        {
            StatusMessage = $"Erro ao executar arquivo: {e.Message}";
        }
    }

    private async Task DeleteSdFileAsync(SdFileInfo sdFile)
    {
        if (!TryGetConnectedSdController(out var controller))
            return;

        try
        {
            // The flag is set before the confirmation dialog opens, so the other commands stay
            // disabled while the user decides. Any answer other than Sim leaves through finally,
            // which clears the flag.
            IsDeletingFile = true;
            DeleteSdFileDialog.Message = $"Deseja remover {sdFile.FileName}? Esta ação não pode ser desfeita.";
            var result = await DeleteSdFileDialog.OpenAsync();
            if (result != PopupDialogResult.Sim)
                return;

            StatusMessage = $"Removendo {sdFile.FileName}...";
            var api = (ICartesianApi)controller.Api;
            // Deleting waits for the machine to confirm. A missing confirmation surfaces as the
            // TimeoutException handled below.
            await controller.Context.Interpreter.SendCommandAndWaitForConfirmationAsync(() =>
                api.SD_DeleteFile(sdFile.FileName));

            await RefreshSdFilesAsync(controller);
            StatusMessage = $"{sdFile.FileName} foi removido do cartão SD.";
        }
        catch (TimeoutException)
        {
            StatusMessage = "A máquina não confirmou a remoção do arquivo.";
        }
        catch (Exception e)
        {
            StatusMessage = $"Erro ao remover arquivo: {e.Message}";
        }
        finally
        {
            IsDeletingFile = false;
        }
    }

    /// <summary>
    /// This parameterless overload backs RefreshSdFilesCommand and resolves the current controller
    /// first.
    /// </summary>
    private async Task RefreshSdFilesAsync()
    {
        if (!TryGetConnectedSdController(out var controller))
            return;

        await RefreshSdFilesAsync(controller);
    }

    /// <summary>
    /// The controller overload is also called by the automatic triggers, upload and delete, none of
    /// which pass through the command gate.
    /// </summary>
    private async Task RefreshSdFilesAsync(CartesianController controller)
    {
        // This guard ensures that overlapping callers never run two list reads at once. The later
        // caller simply returns.
        if (IsRefreshingFiles)
            return;

        try
        {
            IsRefreshingFiles = true;
            ShowEmptySdFileMessage = false;
            StatusMessage = "Carregando arquivos do cartão SD...";
            var api = (ICartesianApi)controller.Api;
            // BeginSdListRead is paired with the EndSdListRead in finally, which runs on success,
            // timeout and any other error.
            controller.Connection.BeginSdListRead();
            await Task.Delay(250);
            var snapshot = await controller.Context.Interpreter.RequestSdFileListAsync(api.SD_ListFiles);
            // The snapshot replaces the bound collection's contents and several bound properties,
            // so it is applied on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => ApplySdCardSnapshot(controller, snapshot));
            // The status is cleared on success. Upload and delete then write their own completion
            // message after awaiting this method.
            StatusMessage = string.Empty;
        }
        catch (TimeoutException)
        {
            StatusMessage = "A máquina não respondeu à listagem do cartão SD.";
        }
        catch (Exception e)
        {
            StatusMessage = $"Erro ao atualizar arquivos: {e.Message}";
        }
        finally
        {
            controller.Connection.EndSdListRead();
            IsRefreshingFiles = false;
        }
    }

    private void ApplySdCardSnapshot(CartesianController controller, SdCardSnapshot snapshot)
    {
        controller.Context.SdFileList.ApplySnapshot(snapshot);
        // An empty file list shows the empty message, while the storage line depends only on the
        // card totals.
        ShowEmptySdFileMessage = snapshot.Files.Count == 0;

        // A card that reports no total size hides the storage summary. For example, a TotalBytes
        // of 0 leaves SdStorageSummary empty.
        HasSdStorageInfo = snapshot.TotalBytes > 0;
        SdStorageSummary = HasSdStorageInfo
            ? $"Total: {SdFileList.FormatStorageSize(snapshot.TotalBytes)} | " +
              $"Usado: {SdFileList.FormatStorageSize(snapshot.UsedBytes)}"
            : string.Empty;
        // UsedPercentage is read only after ApplySnapshot, so it reflects this snapshot rather
        // than the previous one.
        SdStorageUsedPercentage = controller.Context.SdFileList.UsedPercentage;
    }

    /// <summary>
    /// Returns false with a null controller and a user-facing reason in StatusMessage. A
    /// non-Cartesian or missing controller is checked before SD card support.
    /// </summary>
    private bool TryGetConnectedSdController(out CartesianController? controller)
    {
        if (_session.Controller is not CartesianController cartesian)
        {
            controller = null;
            StatusMessage = "Nenhuma máquina conectada.";
            return false;
        }

        if (!cartesian.Context.Capabilities.HasSdCard)
        {
            controller = null;
            StatusMessage = "Esta máquina não possui cartão SD.";
            return false;
        }

        controller = cartesian;
        return true;
    }

    /// <summary>
    /// Raised on every change to the bound collection, so the file count and has-files flag stay
    /// current between snapshots.
    /// </summary>
    private void UpdateAvailableSdFileSummary(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        this.RaisePropertyChanged(nameof(HasAvailableSdFiles));
        this.RaisePropertyChanged(nameof(SdFileCountText));
    }
}
