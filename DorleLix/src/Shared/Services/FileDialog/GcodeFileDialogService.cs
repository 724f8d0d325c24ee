/*
 * Wraps IFileDialogService for job files. Opening returns the local path of one picked file,
 * filtered to g-code-like extensions. Saving prompts for a location and writes the given text
 * there.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace DorleLix.Modules.Shared.Services.FileDialog
{
    public class GcodeFileDialogService : IGcodeFileDialogService
    {
        private readonly IFileDialogService _fileDialogService;

        public GcodeFileDialogService(IFileDialogService fileDialogService)
        {
            _fileDialogService = fileDialogService;
        }

        public async Task<string?> OpenGcodeFileAsync()
        {
            var files = await _fileDialogService.OpenFilePickerAsync(new FilePickerOpenOptions()
            {
                Title = "Abrir arquivo Trabalho",
                AllowMultiple = false,
                FileTypeFilter = [GcodeFileType]
            });

            // A null result from the picker passes through as a null path.
            return files?.Path.LocalPath;
        }

        public async Task<bool> SaveGcodeFileAsync(string fileName, string gcodeContent)
        {
            // The suggested name gets .g appended, so "part" is offered as "part.g".
            var file = await _fileDialogService.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Salvar Trabalho",
                DefaultExtension = "g",
                SuggestedFileName = fileName + ".g", // Set a default filename
                ShowOverwritePrompt = true
            });

            // When no file is chosen, nothing is written and false is returned.
            if (file is null)
                return false;

            await using (var stream = await file.OpenWriteAsync())
            using (var streamWriter = new StreamWriter(stream))
            {
                // WriteLineAsync adds a trailing newline. The using blocks flush and close the
                // file before true is returned.
                await streamWriter.WriteLineAsync(gcodeContent);
            }

            return true;
        }

        private static FilePickerFileType GcodeFileType { get; } = new("Trabalho")
        {
            Patterns = new[] { "*.g", "*.gcode", "*.nc", "*.txt" },
            AppleUniformTypeIdentifiers = new[] { "public.plain-text" },
            MimeTypes = new[] { "text/plain" }
        };
    }
}
