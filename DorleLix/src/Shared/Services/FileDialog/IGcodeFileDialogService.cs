/*
 * Open and save dialogs for G-code files: open returns a nullable path, and save returns a bool.
 */
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.FileDialog
{
    public interface IGcodeFileDialogService
    {
        Task<string?> OpenGcodeFileAsync();
        Task<bool> SaveGcodeFileAsync(string fileName, string gcodeContent);
    }
}
