/*
 * Dialog abstractions over Avalonia storage pickers: a general open/save picker returning nullable
 * files, an SVG service working with paths and content, and a zip picker.
 */
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services
{
    public interface IFileDialogService
    {
        Task<IStorageFile?> OpenFilePickerAsync(FilePickerOpenOptions options);
        Task<IStorageFile?> SaveFilePickerAsync(FilePickerSaveOptions options);
    }

    public interface ISvgFileDialogService
    {
        Task<string?> OpenDrawingFileAsync();
        Task<string?> OpenImageFileAsync();
        Task<bool> SaveSvgFileAsync(string fileName, string svgContent);
    }

    public interface IZipDialogService
    {
        Task<IStorageFile?> OpenZipPickerAsync();
    }
}
