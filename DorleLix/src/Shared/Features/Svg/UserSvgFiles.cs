using Avalonia.Collections;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Modules.Shared.Utils.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace DorleLix.Modules.Shared.Features.Svg
{
    /// <summary>
    /// Process-wide list of the svg documents the user has open, each with a temp folder on disk.
    /// </summary>
    public class UserSvgFiles
    {
        private static UserSvgFiles _instance;
        /// <summary>
        /// Created on first access.
        /// </summary>
        public static UserSvgFiles Instance => _instance ??= new UserSvgFiles();
        public AvaloniaList<SvgModuleFacade> ListaSvgsUsuario { get; private set; }

        /// <summary>
        /// File written inside a document folder by <see cref="MarkRemoved"/> when the document is
        /// removed; <see cref="ReopenTempFolder"/> never reopens a folder carrying it.
        /// </summary>
        internal const string RemovedMarkerFileName = ".removido";

        /// <summary>
        /// The project file of a document folder; a folder without it is not reopened.
        /// </summary>
        private const string ProjectFileName = "projeto.json";

        private UserSvgFiles()
        {
            ListaSvgsUsuario = new AvaloniaList<SvgModuleFacade>();
        }

        /// <summary>
        /// Reopens every svg document persisted in the temp folder of <paramref name="machineType"/>
        /// and adds each one that could be reopened to the list.
        /// </summary>
        public void LoadTempFiles(MachineType machineType)
        {
            var root = CaminhosDiretorios.SvgTempPorModo(machineType);
            if (!Directory.Exists(root))
                return;

            foreach (string folder in Directory.GetDirectories(root))
            {
                var document = ReopenTempFolder(folder, machineType);
                if (document != null)
                    ListaSvgsUsuario.Add(document);
            }
        }

        /// <summary>
        /// Reopens a single document folder and fits it to the canvas area of
        /// <paramref name="machineType"/>. Returns <c>null</c>, after discarding the folder, when
        /// it carries the <see cref="RemovedMarkerFileName"/> or has no project file.
        /// </summary>
        internal static SvgModuleFacade ReopenTempFolder(string folder, MachineType machineType)
        {
            // A marked folder belongs to a removal that did not finish, so it is deleted here
            // instead of reopened.
            if (File.Exists(Path.Combine(folder, RemovedMarkerFileName)) ||
                !File.Exists(Path.Combine(folder, ProjectFileName)))
            {
                DiscardDocumentFolder(folder);
                return null;
            }

            var document = SvgModuleFacade.Load(folder);
            document?.RefitCanvasArea(machineType);
            return document;
        }
        public void SaveTempFiles()
        {
            // Iterates a copy, so documents unloaded during the loop do not break the enumeration.
            foreach (var userSvg in ListaSvgsUsuario.ToArray())
            {
                // Skip documents already unloaded or whose document sync is still pending.
                if (!userSvg.IsUnloaded && userSvg.WaitForPendingDocumentSyncAsync().IsCompleted)
                {
                    userSvg.Formatter.SaveFile();
                    userSvg.Save();
                }
            }
        }
        /// <inheritdoc cref="SvgModuleFacade.FlushAsync"/>
        public async Task FlushAllAsync()
        {
            foreach (var userSvg in ListaSvgsUsuario.ToArray())
            {
                // One failing flush does not stop the rest; its exception is dropped.
                try { await userSvg.FlushAsync(); }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Synchronously loads an svg document and adds it to the list.
        /// </summary>
        public SvgModuleFacade LoadSvgFile(string svgPath, MachineType machineType, bool fitContentToArea = false)
        {
            var userSvg = new SvgModuleFacade(NextId(), svgPath, machineType, fitContentToArea);
            ListaSvgsUsuario.Add(userSvg);
            GeneratedSvgSourceFiles.Discard(svgPath, null);
            return userSvg;
        }
        public async Task<SvgModuleFacade> LoadSvgFileAsync(string svgPath, MachineType machineType, bool fitContentToArea = false)
        {
            var userSvg = await SvgModuleFacade.CreateAsync(NextId(), svgPath, machineType, fitContentToArea);
            ListaSvgsUsuario.Add(userSvg);
            GeneratedSvgSourceFiles.Discard(svgPath, null);
            return userSvg;
        }
        /// <summary>
        /// Removes the document with <paramref name="id"/>; see
        /// <see cref="UnloadSvgFile(SvgModuleFacade)"/>. Missing ids are a silent no-op.
        /// </summary>
        public Task UnloadSvgFile(int id)
        {
            // Find yields null for an unknown id, and the overload returns at once for null.
            var userSvg = ListaSvgsUsuario.ToList().Find(m => m.Id == id);
            return UnloadSvgFile(userSvg);
        }
        /// <summary>
        /// Removes <paramref name="userSvg"/>: marks it removed, takes it off the list, waits for
        /// its pending document sync and then discards its folder from disk.
        /// </summary>
        public async Task UnloadSvgFile(SvgModuleFacade userSvg)
        {
            if (userSvg == null)
            {
                return;
            }

            // Marking comes before any await, so a save running meanwhile skips this document and
            // a reload discards its folder.
            MarkRemoved(userSvg);

            try
            {
                ListaSvgsUsuario.Remove(userSvg);
                await userSvg.WaitForPendingDocumentSyncAsync();
            }
            finally
            {
                // Runs even when removal or the wait throws, so the folder is never left behind by
                // an exception here.
                DiscardDocumentFolder(userSvg.BaseTempDirectory);
            }
        }
        /// <summary>
        /// Unloads every open document; every one is marked removed before any folder is
        /// discarded. The removed documents are returned to the caller.
        /// </summary>
        public async Task<SvgModuleFacade[]> UnloadAllSvgFiles()
        {
            // Snapshot taken before Clear; it is both the work list and the return value.
            var unloaded = ListaSvgsUsuario.ToArray();
            if (unloaded.Length == 0)
            {
                return unloaded;
            }

            // All are marked before the first wait, so none can be saved again once unloading
            // starts.
            foreach (var userSvg in unloaded)
            {
                MarkRemoved(userSvg);
            }

            try
            {
                ListaSvgsUsuario.Clear();
            }
            finally
            {
                foreach (var userSvg in unloaded)
                {
                    // Waits one document at a time; if a wait throws, the loop stops and the
                    // remaining folders keep their marker, so the next load discards them.
                    await userSvg.WaitForPendingDocumentSyncAsync();
                    DiscardDocumentFolder(userSvg.BaseTempDirectory);
                }
            }

            return unloaded;
        }
        /// <summary>
        /// Marks the document unloaded and writes the removal marker into its folder, if the
        /// folder exists.
        /// </summary>
        private static void MarkRemoved(SvgModuleFacade userSvg)
        {
            userSvg.MarkUnloaded();
            try
            {
                if (Directory.Exists(userSvg.BaseTempDirectory))
                {
                    // Only the file's existence matters. I/O failures are ignored; the document
                    // stays marked unloaded in memory.
                    File.WriteAllText(Path.Combine(userSvg.BaseTempDirectory, RemovedMarkerFileName), string.Empty);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Deletes a document folder from disk: the project file first, then every other file
        /// except the removal marker, then every subfolder. Only when nothing but the marker is
        /// left are the marker and the folder itself removed.
        /// </summary>
        internal static void DiscardDocumentFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            var removalMarker = Path.Combine(folder, RemovedMarkerFileName);

            // The project file goes first, so the folder is no longer reopened.
            try { File.Delete(Path.Combine(folder, ProjectFileName)); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }

            // The marker is kept until everything else is gone, so a partly deleted folder is
            // still never reopened.
            foreach (var file in Directory.GetFiles(folder))
            {
                // Compared case-insensitively so the marker is recognised whatever case the file
                // system returns.
                if (!string.Equals(file, removalMarker, StringComparison.OrdinalIgnoreCase))
                {
                    SvgModuleFacade.DeleteFileBestEffort(file);
                }
            }

            foreach (var subfolder in Directory.GetDirectories(folder))
            {
                SvgModuleFacade.ClearDirectory(subfolder, deleteFolder: true);
            }

            // Something could not be deleted, for example a locked file. Keep the marker so the
            // next load retries.
            if (Directory.EnumerateFileSystemEntries(folder).Any(entry => !string.Equals(entry, removalMarker, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            SvgModuleFacade.DeleteFileBestEffort(removalMarker);
            SvgModuleFacade.ClearDirectory(folder, deleteFolder: true);
        }

        /// <summary>
        /// Smallest non-negative id not in use: {0,1,3} gives 2, {1,2} gives 0, {0,1,2} gives 3.
        /// Duplicate ids differ by 0 and do not count as a gap.
        /// </summary>
        private int NextId()
        {
            var userSvgs = ListaSvgsUsuario.OrderBy(m => m.Id).ToList();
            if (userSvgs.Count == 0 || userSvgs[0].Id > 0)
            {
                return 0;
            }

            for (int i = 0; i < userSvgs.Count - 1; i++)
            {
                if ((userSvgs[i + 1].Id - userSvgs[i].Id) > 1)
                {
                    return userSvgs[i].Id + 1;
                }
            }

            return userSvgs.Last().Id + 1;
        }
    }
}
