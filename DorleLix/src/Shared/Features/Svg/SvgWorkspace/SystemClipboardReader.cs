/*
 * Pulls the workspace's paste data off the Windows clipboard through Win32 calls.
 * HasPasteableContent checks for any of the three formats without opening the clipboard. TryRead
 * opens it once, copies out the SVG and PNG blocks through ReadGlobal and the EMF through its
 * metafile bits, and closes it again on every path once it was opened. SequenceNumber lets a
 * caller tell whether the clipboard changed since an earlier read. What TryRead returns is managed
 * byte arrays, so no clipboard handle is kept after the call.
 */
using System;
using System.Runtime.InteropServices;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace
{
    /// <summary>
    /// Reads the Windows clipboard for the workspace's paste: SVG, EMF and PNG as raw bytes.
    /// Windows only; the callers set it up only there.
    /// </summary>
    public static class SystemClipboardReader
    {
        private const uint CF_ENHMETAFILE = 14;

        [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
        [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr handle);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr handle);
        [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr handle);
        [DllImport("gdi32.dll")] private static extern uint GetEnhMetaFileBits(IntPtr emf, uint size, byte[]? buffer);

        /// <summary>
        /// Registering a name that is already registered returns the same format id, so these
        /// properties give a stable id on every read.
        /// </summary>
        private static uint SvgFormat => RegisterClipboardFormat("image/svg+xml");
        private static uint PngFormat => RegisterClipboardFormat("PNG");

        /// <summary>
        /// The number rises whenever the clipboard content changes, so comparing two readings tells
        /// whether a new copy happened in between.
        /// </summary>
        public static uint SequenceNumber() => GetClipboardSequenceNumber();

        public static bool HasPasteableContent() =>
            IsClipboardFormatAvailable(SvgFormat) || IsClipboardFormatAvailable(CF_ENHMETAFILE) || IsClipboardFormatAvailable(PngFormat);

        /// <summary>Null when the clipboard can't be opened or holds none of the three formats.</summary>
        public static ExternalClipboardContent? TryRead()
        {
            if (!OpenClipboard(IntPtr.Zero))
                return null;
            try
            {
                var svg = ReadGlobal(SvgFormat);
                var png = ReadGlobal(PngFormat);
                byte[]? emf = null;
                var emfHandle = GetClipboardData(CF_ENHMETAFILE);
                if (emfHandle != IntPtr.Zero)
                {
                    // The first call, with no buffer, only returns the size in bytes; the second
                    // fills an array of that size. A zero size leaves emf null.
                    var size = GetEnhMetaFileBits(emfHandle, 0, null);
                    if (size > 0)
                    {
                        emf = new byte[size];
                        GetEnhMetaFileBits(emfHandle, size, emf);
                    }
                }
                if (svg == null && emf == null && png == null)
                    return null;

                // PNG width and height are the first two big-endian ints of the IHDR chunk.
                int width = 0, height = 0;
                // With no PNG, or one shorter than 24 bytes, width and height stay 0.
                if (png is { Length: >= 24 })
                {
                    width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                    height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
                }
                return new ExternalClipboardContent(svg!, emf!, png!, width, height);
            }
            finally
            {
                // Runs whether reading returned or threw, so the clipboard is not left open for
                // other programs.
                CloseClipboard();
            }
        }

        /// <summary>
        /// Returns a copy of one format's global memory block, or null when the format is absent or
        /// its memory can't be locked. The handle stays owned by the clipboard, so it is only
        /// locked and unlocked here, never freed.
        /// </summary>
        private static byte[]? ReadGlobal(uint format)
        {
            var handle = GetClipboardData(format);
            if (handle == IntPtr.Zero)
                return null;
            var pointer = GlobalLock(handle);
            if (pointer == IntPtr.Zero)
                return null;
            try
            {
                var bytes = new byte[(int)GlobalSize(handle).ToUInt32()];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
    }
}
