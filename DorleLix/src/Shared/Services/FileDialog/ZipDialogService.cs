/*
 * Builds the options for a single .zip picker and hands them to the shared file dialog. It returns
 * that task unchanged, so a cancelled pick or a missing window gives null.
 */
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace DorleLix.Modules.Shared.Services.FileDialog
{
    /// <summary>
    /// Picks the .zip of a layered (3D) job through the shared file dialog.
    /// </summary>
    public class ZipDialogService : IZipDialogService
    {
        private readonly IFileDialogService _fileDialogService;

        public ZipDialogService(IFileDialogService fileDialogService)
        {
            _fileDialogService = fileDialogService;
        }

        public Task<IStorageFile?> OpenZipPickerAsync()
        {
            return _fileDialogService.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Abrir trabalho 3D",
                AllowMultiple = false,
                FileTypeFilter = [ZipFileType]
            });
        }

        /// <summary>
        /// The patterns, Apple type identifier and MIME type describe the same archive, so each
        /// platform's picker can filter by whichever it uses.
        /// </summary>
        private static FilePickerFileType ZipFileType { get; } = new("Arquivo ZIP")
        {
            Patterns = new[] { "*.zip" },
            AppleUniformTypeIdentifiers = new[] { "public.zip-archive" },
            MimeTypes = new[] { "application/zip" }
        };
    }
}
