/*
 * Adapts the file dialog service to the calibration file picker: each method awaits the matching
 * open or save dialog and turns the returned storage item into a local filesystem path, or null
 * when the dialog returns no item.
 */
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Shared.Services;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// <see cref="IFieldCalibrationFilePicker"/> sobre o <see cref="IFileDialogService"/>, devolvendo o
/// <c>Path.LocalPath</c> do item escolhido.
/// </summary>
public sealed class FileDialogPathPicker : IFieldCalibrationFilePicker
{
    private readonly IFileDialogService _dialogs;

    public FileDialogPathPicker(IFileDialogService dialogs) => _dialogs = dialogs;

    public async Task<string?> PickOpenAsync(FilePickerOpenOptions options)
    {
        IStorageItem? item = await _dialogs.OpenFilePickerAsync(options);
        // The null-conditional makes a missing item produce a null path rather than throw.
        return item?.Path.LocalPath;
    }

    public async Task<string?> PickSaveAsync(FilePickerSaveOptions options)
    {
        IStorageItem? item = await _dialogs.SaveFilePickerAsync(options);
        return item?.Path.LocalPath;
    }
}
