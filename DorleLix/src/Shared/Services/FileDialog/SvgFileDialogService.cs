/*
 * Adapts the shared file dialog to the SVG workspace. The two open methods show a single-file
 * picker with a fixed filter and return the chosen file's local path, or null. The save method
 * asks for a target and writes the SVG text into it. The file types are static, built once and
 * reused by every call.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace DorleLix.Modules.Shared.Services.FileDialog
{
    /// <summary>
    /// Wraps the shared file dialog with the drawing and image file types of the SVG workspace.
    /// </summary>
    public class SvgFileDialogService : ISvgFileDialogService
    {
        private readonly IFileDialogService _fileDialogService;

        public SvgFileDialogService(IFileDialogService fileDialogService)
        {
            _fileDialogService = fileDialogService;
        }

        /// <summary>
        /// SVG, and the DXF and PDF files the workspace converts to SVG on opening.
        /// </summary>
        public async Task<string?> OpenDrawingFileAsync()
        {
            var file = await _fileDialogService.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Abrir desenho",
                AllowMultiple = false,
                FileTypeFilter = [DrawingFileType]
            });

            // Null when the picker was cancelled or no window was open; LocalPath turns the file
            // URI into a filesystem path.
            return file?.Path.LocalPath;
        }

        public async Task<string?> OpenImageFileAsync()
        {
            var file = await _fileDialogService.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Abrir imagem",
                AllowMultiple = false,
                FileTypeFilter = [FilePickerFileTypes.ImageAll]
            });

            return file?.Path.LocalPath;
        }

        /// <summary>
        /// False only when no target was chosen; exceptions from opening or writing the file reach
        /// the caller.
        /// </summary>
        public async Task<bool> SaveSvgFileAsync(string fileName, string svgContent)
        {
            // For fileName "logo" the picker suggests "logo.svg".
            var file = await _fileDialogService.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Salvar SVG",
                DefaultExtension = "svg",
                SuggestedFileName = fileName + ".svg",
                FileTypeChoices = [SvgFileType],
                ShowOverwritePrompt = true
            });

            if (file is null)
                return false;

            // Disposing the writer at the end of the block flushes the buffered text into the
            // stream before the file is closed.
            await using (var stream = await file.OpenWriteAsync())
            using (var streamWriter = new StreamWriter(stream))
            {
                await streamWriter.WriteAsync(svgContent);
            }

            return true;
        }

        /// <summary>
        /// Lists the opening formats; saving uses only SvgFileType, so the workspace always writes
        /// SVG.
        /// </summary>
        private static FilePickerFileType DrawingFileType { get; } = new("Desenho")
        {
            Patterns = new[] { "*.svg", "*.dxf", "*.pdf" },
            MimeTypes = new[] { "image/svg+xml", "application/dxf", "application/pdf" }
        };

        private static FilePickerFileType SvgFileType { get; } = new("SVG")
        {
            Patterns = new[] { "*.svg" },
            AppleUniformTypeIdentifiers = new[] { "public.svg-image" },
            MimeTypes = new[] { "image/svg+xml" }
        };
    }
}
