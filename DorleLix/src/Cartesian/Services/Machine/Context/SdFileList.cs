/*
 * Holds the machine's SD card listing: the G-code files and the used and total byte counts.
 * ApplySnapshot replaces all of it from an SdCardSnapshot, and the static helpers turn byte counts
 * into short text. Only GCodeFiles raises change events; the counts and the percentage do not.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DorleLix.Modules.Cartesian.Services.Machine.Context
{
    public class SdFileList
    {
        public ObservableCollection<SdFileInfo> GCodeFiles { get; } = new();
        public long UsedBytes { get; private set; }
        public long TotalBytes { get; private set; }

        /// <summary>
        /// Integer percent in use: 512 of 2048 bytes gives 25. The result is clamped to 0–100, and
        /// a zero total gives 0.
        /// </summary>
        public int UsedPercentage => TotalBytes != 0
            ? System.Math.Clamp((int)(UsedBytes * 100.0 / TotalBytes), 0, 100)
            : 0;

        public void ApplySnapshot(SdCardSnapshot snapshot)
        {
            // The collection is cleared and refilled in place, so bound views keep the same
            // instance.
            GCodeFiles.Clear();
            foreach (SdFileInfo file in snapshot.Files)
                GCodeFiles.Add(file);

            UsedBytes = snapshot.UsedBytes;
            TotalBytes = snapshot.TotalBytes;
        }

        public static string FormatFileSize(long bytes) => FormatSize(bytes, "0.#");
        public static string FormatStorageSize(long bytes) => FormatSize(bytes, "0.00");

        /// <summary>
        /// Units step by 1024. For example, 1536 bytes gives 1.5 KB with the file format and 1.50
        /// KB with the storage format, using the current culture's decimal separator. Values below
        /// 1024, negative ones included, print as whole bytes.
        /// </summary>
        private static string FormatSize(long bytes, string numberFormat)
        {
            if (bytes < 1024L)
                return $"{bytes} B";
            if (bytes < 1024L * 1024L)
                return (bytes / 1024.0).ToString(numberFormat, CultureInfo.CurrentCulture) + " KB";
            if (bytes < 1024L * 1024L * 1024L)
                return (bytes / (1024.0 * 1024.0)).ToString(numberFormat, CultureInfo.CurrentCulture) + " MB";

            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString(numberFormat, CultureInfo.CurrentCulture) + " GB";
        }

        public class SdCardSnapshot
        {
            public IReadOnlyList<SdFileInfo> Files { get; }
            public long UsedBytes { get; }
            public long TotalBytes { get; }

            public SdCardSnapshot(IReadOnlyList<SdFileInfo> files, long usedBytes, long totalBytes)
            {
                Files = files;
                UsedBytes = usedBytes;
                TotalBytes = totalBytes;
            }
        }

        public class SdFileInfo
        {
            public string FileName { get; }
            public long Size { get; }
            public string DisplayText => $"{FileName} ({FormatFileSize(Size)})";

            public SdFileInfo(string fileName, long size = 0)
            {
                FileName = fileName;
                Size = size;
            }
        }
    }
}
