/*
 * Shared file-storage helpers: a directory-creation method and fixed paths under the system temp
 * folder, with the history file inside the base temp directory.
 */
using System.IO;
using static GalvoGarritixDLL.Utils.Common;

namespace GalvoGarritixDLL.Utils
{
    public static class Common
    {
        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders, so a nested path
        /// needs only one call.
        /// </summary>
        public static void CreateDirectoryIfItDoesNotExist(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        public static class DirectoryPaths
        {
            /// <summary>
            /// Base temp root for all backend file-backed storage.
            /// </summary>
            public static string BaseTemp = Path.Combine(Path.GetTempPath(), "GalvoGarritixDLL");
        }

        public static class FilePaths
        {
            public static string HistoryJson = Path.Combine(DirectoryPaths.BaseTemp, "history.json");
        }
    }
}
