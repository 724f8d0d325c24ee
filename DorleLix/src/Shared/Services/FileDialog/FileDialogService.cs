using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace DorleLix.Modules.Shared.Services.FileDialog
{
    /// <summary>
    /// Opens the system file pickers through the storage provider of the window in use.
    /// </summary>
    public class FileDialogService : IFileDialogService
    {
        public async Task<IStorageFile?> OpenFilePickerAsync(FilePickerOpenOptions options)
        {
            if (ActiveWindow() is not { } window)
                return null;

            // Only the first file is returned, even when the options allow several.
            var files = await window.StorageProvider.OpenFilePickerAsync(options);
            return files.FirstOrDefault();
        }

        public async Task<IStorageFile?> SaveFilePickerAsync(FilePickerSaveOptions options)
        {
            if (ActiveWindow() is not { } window)
                return null;

            return await window.StorageProvider.SaveFilePickerAsync(options);
        }

        /// <summary>
        /// The focused window, or else the first one open; null outside the desktop lifetime or
        /// with no window open.
        /// </summary>
        private static Window? ActiveWindow()
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return null;

            return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.Windows.FirstOrDefault();
        }
    }
}
