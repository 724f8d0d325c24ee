using System;
using System.IO;
using System.Threading.Tasks;

using DorleLix.Modules.Shared.Services;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace
{
    /// <summary>
    /// Converts EMF clipboard data into a plain SVG file using the installed Inkscape. Returns
    /// null on any failure -- missing Inkscape, empty input or a conversion error.
    /// </summary>
    public static class EmfClipboardImporter
    {
        private static readonly InkscapeHandler InkscapeHandler = InkscapeHandler.Singleton;

        /// <summary>
        /// Converts EMF bytes to a plain SVG under a fresh per-call temp folder and returns its
        /// path, or null when conversion is unavailable or fails. The .emf file is deleted
        /// afterwards; the caller removes the folder with <see cref="CleanupTempSvg"/>.
        /// </summary>
        public static async Task<string?> ConvertEmfToSvgFileAsync(byte[] emfBytes)
        {
            // Returns before any folder is created, so nothing needs cleanup.
            if (emfBytes.Length == 0 || InkscapeHandler.InkscapePath.Length == 0)
            {
                return null;
            }

            // A new GUID per call, so concurrent conversions never share files.
            string folder = Path.Combine(Path.GetTempPath(), "DorleLix_ClipboardImport_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            string emfPath = Path.Combine(folder, "clipboard.emf");
            string svgPath = Path.Combine(folder, "clipboard.svg");

            try
            {
                await File.WriteAllBytesAsync(emfPath, emfBytes);

                string actions = new InkscapeActionsBuilder()
                    .UseShell()
                    .OpenFile(emfPath)
                    .ExportAsPlainSvg(svgPath, removeHiddenElements: true)
                    .Build();

                await InkscapeHandler.ExecuteCommandAsync(actions, null);
                // Success is judged by the output file existing, not by the command's result.
                return File.Exists(svgPath) ? svgPath : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The .emf is deleted on every path; the .svg is left for the caller.
                TryDeleteFile(emfPath);
            }
        }

        /// <summary>Best-effort removal of a folder returned by <see cref="ConvertEmfToSvgFileAsync"/>.</summary>
        public static void CleanupTempSvg(string svgPath)
        {
            try
            {
                // Deletes the whole containing folder, so only pass paths returned by
                // ConvertEmfToSvgFileAsync.
                string? folder = Path.GetDirectoryName(svgPath);
                if (folder != null && Directory.Exists(folder))
                {
                    Directory.Delete(folder, recursive: true);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
